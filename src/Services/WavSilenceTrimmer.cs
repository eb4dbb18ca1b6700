/*
 * Shortens speech audio by cutting silence out of a PCM WAV byte array. The RIFF header is parsed
 * once for the format and data chunk. Samples are then grouped into fixed windows, and a window is
 * flagged silent when its peak stays under the amplitude threshold. Consecutive silent windows
 * form runs, and each run is cut to a residual that depends on its position: at an edge, or as a
 * long internal pause. Sound and short gaps are kept whole. The kept frame ranges are copied after
 * the original header, and the size fields are patched. Unparseable input, audio without silence,
 * or any exception yields the original array.
 */
using System;
using System.Collections.Generic;

namespace NordaFen.Services
{
    /// <summary>
    /// Trims leading/trailing and long internal silence from a WAV buffer (one RIFF
    /// parse, in memory).
    /// </summary>
    public static class WavSilenceTrimmer
    {
        /// <summary>
        /// Only the three fmt-chunk values the trimmer uses.
        /// </summary>
        private readonly struct WavFormat
        {
            public readonly int Channels;
            public readonly int SampleRate;
            public readonly int BitsPerSample;
            public WavFormat(int channels, int sampleRate, int bitsPerSample)
            {
                Channels = channels;
                SampleRate = sampleRate;
                BitsPerSample = bitsPerSample;
            }
        }

        private const double SilenceAmplitudeRatio = 0.02;   // sample amplitude below 2% of full-scale counts as silence
        private const int WindowMs = 10;                     // analysis window
        private const int EdgeKeepMs = 40;                   // residual kept at the very start/end after clipping
        private const int InternalKeepMs = 120;              // residual kept around an internal pause once shortened
        private const int InternalMinGapMs = 220;            // gaps shorter than this are left untouched

        /// <summary>
        /// Returns the input unchanged if it isn't a parseable PCM WAV, or on any error.
        /// </summary>
        public static byte[] Trim(byte[] wavBytes)
        {
            try
            {
                return TrimInternal(wavBytes);
            }
            catch
            {
                return wavBytes;
            }
        }

        private static byte[] TrimInternal(byte[] wavBytes)
        {
            if (!TryParseWav(wavBytes, out var fmt, out var dataOffset, out var dataLength))
                return wavBytes;

            // A frame holds one sample per channel; 16-bit stereo is 2 bytes per sample and 4 per
            // frame. Sample widths above 4 bytes are returned untouched.
            var bytesPerSample = fmt.BitsPerSample / 8;
            var frameSize = bytesPerSample * fmt.Channels;
            if (frameSize <= 0 || bytesPerSample <= 0 || bytesPerSample > 4)
                return wavBytes;

            // Integer division drops a trailing partial frame. Those bytes are never analysed and
            // are left out if the data is rewritten.
            var totalFrames = dataLength / frameSize;
            if (totalFrames <= 0)
                return wavBytes;

            // At 16000 Hz a window is 160 frames. Very low rates still get at least one frame per
            // window.
            var windowFrames = Math.Max(1, (int)(fmt.SampleRate * WindowMs / 1000.0));
            // The threshold is a fraction of the largest positive sample value. For 16-bit that is
            // 32767 × 0.02 ≈ 655.3, and for 8-bit, after recentring, 127 × 0.02 = 2.54.
            var threshold = (Math.Pow(2, fmt.BitsPerSample - 1) - 1) * SilenceAmplitudeRatio;

            // Classify each window by its peak amplitude (max |sample| across channels).
            var silent = new List<bool>();
            for (int frame = 0; frame < totalFrames; frame += windowFrames)
            {
                var frames = Math.Min(windowFrames, totalFrames - frame);
                double peak = 0;
                for (int f = 0; f < frames; f++)
                {
                    int frameOffset = dataOffset + (frame + f) * frameSize;
                    for (int c = 0; c < fmt.Channels; c++)
                    {
                        var v = Math.Abs(ReadSample(wavBytes, frameOffset + c * bytesPerSample, bytesPerSample));
                        if (v > peak) peak = v;
                    }
                }
                // The comparison is strict, so a window peaking exactly at the threshold counts as
                // sound. The last window may hold fewer than windowFrames frames.
                silent.Add(peak < threshold);
            }

            // Contiguous [start, end) windows of silence, in frames.
            var runs = new List<(int Start, int End)>();
            int wi = 0;
            while (wi < silent.Count)
            {
                if (!silent[wi]) { wi++; continue; }
                int runStart = wi;
                while (wi < silent.Count && silent[wi]) wi++;
                // Window indexes become frame positions, with End capped because the last window
                // can be partial. With 160-frame windows, silent windows 3 to 5 give frames [480,
                // 960).
                runs.Add((runStart * windowFrames, Math.Min(wi * windowFrames, totalFrames)));
            }

            if (runs.Count == 0)
                return wavBytes; // no silence at all — nothing to do

            // At 16000 Hz this is 640 edge frames and a 1920-frame internal residual. Only gaps of
            // at least 3520 frames are shortened.
            int edgeKeepFrames = (int)(fmt.SampleRate * EdgeKeepMs / 1000.0);
            int internalKeepFrames = (int)(fmt.SampleRate * InternalKeepMs / 1000.0);
            int internalMinGapFrames = (int)(fmt.SampleRate * InternalMinGapMs / 1000.0);

            // Build the frame ranges to keep. run.Start == 0 => leading silence (trim to a
            // small pre-roll before the speech). run.End == totalFrames => trailing silence
            // (trim down to a small tail after the speech).
            var keepRanges = new List<(int Start, int End)>();
            // cursor is the end of the last handled run. Frames between it and the next run are
            // sound and are kept whole.
            int cursor = 0;

            foreach (var run in runs)
            {
                if (run.Start > cursor)
                    keepRanges.Add((cursor, run.Start)); // the actual speech run

                int runLength = run.End - run.Start;
                bool atStart = run.Start == 0;
                // ">=" covers the capped end. A single run spanning the whole file is both atStart
                // and atEnd and takes the atStart branch, keeping only its last edgeKeepFrames
                // frames.
                bool atEnd = run.End >= totalFrames;

                if (atStart || atEnd)
                {
                    // Leading silence keeps the frames just before the sound, and trailing silence
                    // keeps those just after it. At 16000 Hz, a leading run of frames [0, 5000)
                    // keeps [4360, 5000).
                    int residual = Math.Min(runLength, edgeKeepFrames);
                    if (atStart)
                        keepRanges.Add((run.End - residual, run.End));
                    else
                        keepRanges.Add((run.Start, run.Start + residual));
                }
                else if (runLength >= internalMinGapFrames)
                {
                    int residual = Math.Min(runLength, internalKeepFrames);
                    // The residual is centred in the gap. An internal run of 5000 frames at 16000
                    // Hz keeps 1920 frames starting at run.Start + 1540.
                    int internalStart = run.Start + (runLength - residual) / 2;
                    keepRanges.Add((internalStart, internalStart + residual));
                }
                else
                {
                    keepRanges.Add((run.Start, run.End)); // short gap, not internal-trimmed
                }

                cursor = run.End;
            }

            // Keeps the sound after the last run. Nothing is added when the file ends in silence,
            // because cursor already equals totalFrames.
            if (cursor < totalFrames)
                keepRanges.Add((cursor, totalFrames));

            int newFrames = 0;
            foreach (var r in keepRanges)
                newFrames += r.End - r.Start;

            // Equality happens when every run is a short internal gap, so all frames are kept and
            // the original array is returned.
            if (newFrames >= totalFrames)
                return wavBytes; // nothing meaningful to remove

            int newDataLength = newFrames * frameSize;
            // Everything before the data payload is copied unchanged, including any chunks between
            // fmt and data. Chunks after data are dropped, because the new array ends with the
            // trimmed samples.
            var newWav = new byte[dataOffset + newDataLength];
            Array.Copy(wavBytes, 0, newWav, 0, dataOffset); // WAV header (unchanged layout)

            int writeOffset = dataOffset;
            foreach (var r in keepRanges)
            {
                var len = (r.End - r.Start) * frameSize;
                if (len <= 0) continue;
                // Ranges are ascending and never overlap, so copying them in list order keeps the
                // audio in time order.
                Array.Copy(wavBytes, dataOffset + r.Start * frameSize, newWav, writeOffset, len);
                writeOffset += len;
            }

            // The size fields must be rewritten because the data and file are now shorter.
            PatchWavSizes(newWav, dataOffset, newDataLength);
            return newWav;
        }

        private static double ReadSample(byte[] data, int offset, int bytesPerSample)
        {
            switch (bytesPerSample)
            {
                // 8-bit PCM is unsigned with 128 as zero, so it is recentred to -128..127. Wider
                // samples are read as signed little-endian values.
                case 1: return data[offset] - 128;
                case 2: return (short)(data[offset] | (data[offset + 1] << 8));
                case 3:
                {
                    int v = data[offset] | (data[offset + 1] << 8) | (data[offset + 2] << 16);
                    // Sign-extends the 24-bit value: bytes 00 00 80 give 0x800000, which becomes
                    // -8388608.
                    if ((v & 0x800000) != 0) v |= unchecked((int)0xFF000000);
                    return v;
                }
                case 4: return BitConverter.ToInt32(data, offset);
                default: return 0;
            }
        }

        private static bool TryParseWav(byte[] data, out WavFormat fmt, out int dataOffset, out int dataLength)
        {
            fmt = default;
            dataOffset = 0;
            dataLength = 0;

            // 44 bytes is the smallest standard header: 12 for RIFF/WAVE, 24 for fmt and 8 for the
            // data chunk header.
            if (data.Length < 44)
                return false;
            if (data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F')
                return false;
            if (data[8] != 'W' || data[9] != 'A' || data[10] != 'V' || data[11] != 'E')
                return false;

            int offset = 12;
            bool haveFmt = false;
            bool haveData = false;
            int channels = 0, sampleRate = 0, bitsPerSample = 0;

            while (offset + 8 <= data.Length)
            {
                var chunkId = System.Text.Encoding.ASCII.GetString(data, offset, 4);
                var chunkSize = BitConverter.ToInt32(data, offset + 4);
                int chunkDataOffset = offset + 8;
                // A negative or overlong size is clamped to the bytes left, so a truncated file
                // still yields the audio that is present.
                if (chunkSize < 0 || chunkDataOffset + chunkSize > data.Length)
                    chunkSize = Math.Max(0, data.Length - chunkDataOffset);

                if (chunkId == "fmt ")
                {
                    if (chunkSize < 16) return false;
                    var formatTag = BitConverter.ToInt16(data, chunkDataOffset);
                    // -2 is the extensible tag 0xFFFE read as a signed 16-bit value.
                    if (formatTag != 1 && formatTag != -2) return false; // PCM or WAVE_FORMAT_EXTENSIBLE only
                    channels = BitConverter.ToInt16(data, chunkDataOffset + 2);
                    sampleRate = BitConverter.ToInt32(data, chunkDataOffset + 4);
                    // Bits per sample sits at byte 14 of the fmt chunk, after the tag, channels,
                    // sample rate, byte rate and block align.
                    bitsPerSample = BitConverter.ToInt16(data, chunkDataOffset + 14);
                    haveFmt = true;
                }
                else if (chunkId == "data")
                {
                    dataOffset = chunkDataOffset;
                    dataLength = chunkSize;
                    haveData = true;
                }

                offset = chunkDataOffset + chunkSize;
                if ((chunkSize & 1) == 1) offset++; // RIFF word alignment
                // Scanning stops once both chunks are seen, so later chunks are never read. If
                // data comes before fmt, the scan continues past data.
                if (haveFmt && haveData) break;
            }

            if (!haveFmt || !haveData)
                return false;
            if (channels <= 0 || sampleRate <= 0 || bitsPerSample <= 0)
                return false;

            fmt = new WavFormat(channels, sampleRate, bitsPerSample);
            return true;
        }

        private static void PatchWavSizes(byte[] wav, int dataOffset, int newDataLength)
        {
            // The data chunk's size field is the 4 bytes just before its payload.
            var dataSizeFieldOffset = dataOffset - 4;
            WriteInt32(wav, dataSizeFieldOffset, newDataLength);
            // The RIFF size counts every byte after the 8-byte RIFF id and size field.
            WriteInt32(wav, 4, wav.Length - 8); // RIFF chunk size
        }

        /// <summary>
        /// Writes least significant byte first, the little-endian order RIFF uses.
        /// </summary>
        private static void WriteInt32(byte[] data, int offset, int value)
        {
            data[offset] = (byte)(value & 0xFF);
            data[offset + 1] = (byte)((value >> 8) & 0xFF);
            data[offset + 2] = (byte)((value >> 16) & 0xFF);
            data[offset + 3] = (byte)((value >> 24) & 0xFF);
        }
    }
}
