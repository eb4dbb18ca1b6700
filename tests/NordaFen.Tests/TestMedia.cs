using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Threading;

namespace NordaFen.Tests
{
    /// <summary>Media made by the tests with ffmpeg and espeak-ng, and a wait that keeps the UI thread running.</summary>
    public static class TestMedia
    {
        public static string NewPath(string extension) =>
            Path.Combine(TestSetup.Root, Guid.NewGuid().ToString("N") + extension);

        public static void Run(string file, params string[] args)
        {
            var psi = new ProcessStartInfo(file) { RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var err = p.StandardError.ReadToEndAsync();
            p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException(file + " failed: " + err.Result);
        }

        /// <summary>A short video with a tone; with srt, that file is embedded as a subtitle track.</summary>
        public static string Video(double seconds = 4, string? srt = null, string? speech = null)
        {
            var path = NewPath(".mkv");
            var args = new System.Collections.Generic.List<string> { "-y", "-loglevel", "error", "-f", "lavfi", "-i", $"color=c=navy:s=160x120:d={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}" };
            string audio;
            if (speech != null)
            {
                audio = NewPath(".wav");
                Run("espeak-ng", "-w", audio, speech);
                args.AddRange(new[] { "-i", audio });
            }
            else
            {
                args.AddRange(new[] { "-f", "lavfi", "-i", $"sine=frequency=440:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}" });
            }
            if (srt != null)
            {
                var srtPath = NewPath(".srt");
                File.WriteAllText(srtPath, srt);
                args.AddRange(new[] { "-i", srtPath, "-map", "0", "-map", "1", "-map", "2", "-c:s", "srt", "-metadata:s:s:0", "language=eng" });
            }
            // An explicit length rather than -shortest, which would cut the file at the lone subtitle packet.
            args.AddRange(new[] { "-c:v", "libx264", "-pix_fmt", "yuv420p", "-preset", "ultrafast", "-c:a", "aac", "-t", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), path });
            Run("ffmpeg", args.ToArray());
            return path;
        }

        /// <summary>Lets posted UI work run until the condition holds; fails after the timeout.</summary>
        public static async Task Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met in time");
                Dispatcher.UIThread.RunJobs();
                await Task.Delay(25);
            }
        }
    }
}
