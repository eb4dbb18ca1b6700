#!/usr/bin/env python3
"""Stand-in for NordaFen's local helper service (the program's PythonBackendClient talks to it).

Written from the client's calls, with Python's standard library only; the real work is handed on
to Debian's packages: ffmpeg/ffprobe (audio, subtitle tracks), pocketsphinx with its en-us model
(speech recognition), apertium (translation of the pairs it serves) and espeak-ng (speech).
The licence part always refuses: the trial is reported expired and every key is refused.

    python3 stubs/backend/server.py [--port 8000]
"""
import argparse
import email.parser
import email.policy
import json
import os
import re
import shutil
import subprocess
import tempfile
import threading
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

# Apertium modes for the pairs Debian serves (apertium-eng-spa, apertium-fr-es, apertium-es-pt,
# apertium-spa-ita): a direct mode where there is one, else two modes in a row through Spanish.
APERTIUM_MODES = {("en", "es"): ["eng-spa"], ("fr", "es"): ["fr-es"],
                  ("en", "fr"): ["eng-spa", "es-fr"], ("fr", "en"): ["fr-es", "spa-eng"],
                  ("en", "pt"): ["eng-spa", "es-pt"], ("en", "it"): ["eng-spa", "spa-ita"]}
# A pause longer than this between two recognised words starts a new subtitle segment.
SEGMENT_PAUSE_SECONDS = 0.5
SEGMENT_MAX_WORDS = 12

_jobs_lock = threading.Lock()
_transcribe_jobs = {}   # job_id -> {"process": Popen or None, "cancelled": bool}
_batch_jobs = {}        # job_id -> {"cancelled": bool}


def run(cmd, data=None, timeout=600):
    return subprocess.run(cmd, input=data, capture_output=True, timeout=timeout, check=True).stdout


def translate(text, from_code, to_code):
    modes = APERTIUM_MODES.get((from_code, to_code))
    if modes is None or not text.strip():
        # Pairs apertium does not serve get the program's own stand-in form (TranslateServiceMock).
        return f"[{to_code}] {text}" if text.strip() else ""
    out = text.encode("utf-8")
    for mode in modes:
        out = run(["apertium", "-u", mode], out)
    return out.decode("utf-8").strip()


def words_to_segments(lines):
    """pocketsphinx_continuous -time yes lines ("word start end prob") to timed segments."""
    segments, words, seg_start, last_end = [], [], 0.0, None
    for line in lines:
        parts = line.split()
        if len(parts) != 4 or not re.fullmatch(r"[\d.]+", parts[1]):
            continue
        word, start, end = parts[0], float(parts[1]), float(parts[2])
        if word.startswith("<") or word.startswith("[") or word.startswith("++"):
            continue
        word = re.sub(r"\(\d+\)$", "", word)
        if words and (start - last_end > SEGMENT_PAUSE_SECONDS or len(words) >= SEGMENT_MAX_WORDS):
            segments.append({"start": seg_start, "end": last_end, "text": " ".join(words)})
            words = []
        if not words:
            seg_start = start
        words.append(word)
        last_end = end
    if words:
        segments.append({"start": seg_start, "end": last_end, "text": " ".join(words)})
    return segments


def ffprobe_subtitle_streams(video_path):
    out = run(["ffprobe", "-v", "error", "-select_streams", "s",
               "-show_entries", "stream=index,codec_name:stream_tags=language,title",
               "-of", "json", video_path])
    return json.loads(out or b"{}").get("streams", [])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        if os.environ.get("NORDAFEN_BACKEND_LOG"):
            super().log_message(fmt, *args)

    # ---- replies -------------------------------------------------------------------------
    def send_json(self, obj, status=200):
        body = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def send_bytes(self, data, content_type):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    # ---- requests ------------------------------------------------------------------------
    def body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            # The client streams JSON bodies without a length.
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def form(self):
        return {k: v[0] for k, v in urllib.parse.parse_qs(self.body().decode("utf-8"), keep_blank_values=True).items()}

    def multipart(self):
        raw = b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + self.body()
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(raw)
        fields, files = {}, {}
        for part in msg.iter_parts():
            name = part.get_param("name", header="content-disposition")
            if part.get_filename() is not None:
                files[name] = (part.get_filename(), part.get_payload(decode=True))
            else:
                fields[name] = part.get_payload(decode=True).decode("utf-8")
        return fields, files

    def do_GET(self):
        if self.path == "/health":
            self.send_json({"status": "ok"})
        elif self.path == "/license":
            self.send_json({"days_left": 0, "expired": True})
        else:
            self.send_json({"error": "not found"}, 404)

    def do_POST(self):
        routes = {
            "/license/activate": self.license_activate,
            "/transcribe": self.transcribe,
            "/transcribe/cancel": self.transcribe_cancel,
            "/translate": self.translate_one,
            "/translate_batch": self.translate_batch,
            "/translate_batch/cancel": self.translate_batch_cancel,
            "/subtitle_tracks": self.subtitle_tracks,
            "/extract_subtitles": self.extract_subtitles,
            "/tts": self.tts,
        }
        route = routes.get(self.path)
        if route is None:
            self.body()
            self.send_json({"error": "not found"}, 404)
            return
        try:
            route()
        except subprocess.CalledProcessError as e:
            self.send_json({"error": e.stderr.decode("utf-8", "replace")[-500:]}, 500)
        except (ValueError, KeyError, OSError) as e:
            self.send_json({"error": str(e)}, 400)

    # ---- licence: the stand-in always refuses -------------------------------------------
    def license_activate(self):
        self.form()
        self.send_json({"activated": False})

    # ---- transcription -------------------------------------------------------------------
    def transcribe(self):
        fields, files = self.multipart()
        job_id = fields.get("job_id") or ""
        _, data = files["file"]
        job = {"process": None, "cancelled": False}
        with _jobs_lock:
            _transcribe_jobs[job_id] = job
        work = tempfile.mkdtemp(prefix="nordafen-")
        try:
            media = os.path.join(work, "media")
            wav = os.path.join(work, "audio.wav")
            with open(media, "wb") as f:
                f.write(data)
            for cmd in (["ffmpeg", "-nostdin", "-loglevel", "error", "-y", "-i", media, "-vn", "-ar", "16000", "-ac", "1", wav],
                        ["pocketsphinx_continuous", "-infile", wav, "-time", "yes", "-logfn", "/dev/null"]):
                with _jobs_lock:
                    if job["cancelled"]:
                        break
                    job["process"] = subprocess.Popen(cmd, stdout=subprocess.PIPE, stderr=subprocess.PIPE)
                out, err = job["process"].communicate()
                if job["cancelled"]:
                    break
                if job["process"].returncode != 0:
                    raise subprocess.CalledProcessError(job["process"].returncode, cmd, out, err)
            if job["cancelled"]:
                self.send_json({"cancelled": True}, 499)
                return
            self.send_json({"segments": words_to_segments(out.decode("utf-8", "replace").splitlines())})
        finally:
            with _jobs_lock:
                _transcribe_jobs.pop(job_id, None)
            shutil.rmtree(work, ignore_errors=True)

    def cancel(self, jobs):
        """Marks the form's job cancelled (and stops its running program); answers whether it ran."""
        job_id = self.form().get("job_id", "")
        with _jobs_lock:
            job = jobs.get(job_id)
            if job is not None:
                job["cancelled"] = True
                process = job.get("process")
                if process is not None and process.poll() is None:
                    process.kill()
        self.send_json({"cancelled": job is not None})

    def transcribe_cancel(self):
        self.cancel(_transcribe_jobs)

    # ---- translation ---------------------------------------------------------------------
    def translate_one(self):
        form = self.form()
        self.send_json({"translation": translate(form.get("text", ""), form.get("from_code", ""), form.get("to_code", ""))})

    def translate_batch(self):
        req = json.loads(self.body() or b"{}")
        job_id = req.get("job_id") or ""
        job = {"cancelled": False}
        with _jobs_lock:
            _batch_jobs[job_id] = job
        try:
            translations = []
            for text in req.get("texts") or []:
                if job["cancelled"]:
                    break
                translations.append(translate(text, req.get("from_code", ""), req.get("to_code", "")))
            self.send_json({"translations": translations, "cancelled": job["cancelled"]})
        finally:
            with _jobs_lock:
                _batch_jobs.pop(job_id, None)

    def translate_batch_cancel(self):
        self.cancel(_batch_jobs)

    # ---- embedded subtitles --------------------------------------------------------------
    def subtitle_tracks(self):
        video_path = self.form()["video_path"]
        tracks = []
        for n, stream in enumerate(ffprobe_subtitle_streams(video_path)):
            tags = stream.get("tags") or {}
            tracks.append({"index": stream.get("index", n), "subtitle_index": n,
                           "language": tags.get("language", "und"), "title": tags.get("title", ""),
                           "codec_name": stream.get("codec_name", "")})
        self.send_json({"tracks": tracks})

    def extract_subtitles(self):
        form = self.form()
        n = int(form["subtitle_index"])
        out = run(["ffmpeg", "-nostdin", "-loglevel", "error", "-i", form["video_path"], "-map", f"0:s:{n}", "-f", "srt", "-"])
        self.send_json({"content": out.decode("utf-8", "replace"), "format": "srt"})

    # ---- speech --------------------------------------------------------------------------
    def tts(self):
        form = self.form()
        # Voice names look like "fr_FR-siwis-medium": their language picks the espeak-ng voice.
        voice = (form.get("voice") or "en").split("_")[0].split("-")[0] or "en"
        with tempfile.TemporaryDirectory(prefix="nordafen-") as work:
            wav = os.path.join(work, "speech.wav")
            run(["espeak-ng", "-v", voice, "-w", wav, form.get("text", "")])
            with open(wav, "rb") as f:
                self.send_bytes(f.read(), "audio/wav")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=int(os.environ.get("NORDAFEN_BACKEND_PORT", "8000")))
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
