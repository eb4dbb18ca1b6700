/*
 * Checks the audio rules with synthetic 16-bit mono WAV files built in memory: Wav writes the
 * RIFF, fmt and data chunks around samples that Signal generates as silence or a 400 Hz tone.
 * Private members of MainWindowViewModel are reached by reflection: the WAV duration reader, the
 * clip player with its LibVLC player field, and the nested progress tracker. WavSilenceTrimmer is
 * called directly, and the rate test runs on an AppHarness so the view model has its real player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Avalonia.Headless.XUnit;
using NordaFen.Services;
using NordaFen.ViewModels;
using Xunit;

namespace NordaFen.Tests
{
    /// <summary>The audio rules dubbing rests on: WAV length, silence trimming, rate fitting, smoothed progress.</summary>
    public class AudioRuleTests
    {
        /// <summary>16-bit mono PCM at 8 kHz from sample values; extraFmt pads the fmt chunk.</summary>
        private static byte[] Wav(short[] samples, int extraFmt = 0, short format = 1)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // The RIFF size is written as zero here and patched once the total length is known.
            w.Write("RIFF"u8.ToArray()); w.Write(0); w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray()); w.Write(16 + extraFmt);
            // Format tag, one channel, 8000 Hz, 16000 bytes per second and a 2-byte block, so each
            // sample is 2 bytes.
            w.Write(format); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            for (int i = 0; i < extraFmt; i++) w.Write((byte)0);
            w.Write("data"u8.ToArray()); w.Write(samples.Length * 2);
            foreach (var s in samples) w.Write(s);
            w.Flush();
            var bytes = ms.ToArray();
            // The RIFF size counts everything after its own 8-byte header: a 500 ms clip is 44 +
            // 8000 bytes, so 8036.
            BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
            return bytes;
        }

        /// <summary>Silence and a 400 Hz tone, in milliseconds at 8 kHz.</summary>
        private static short[] Signal(params (bool tone, int ms)[] parts)
        {
            var list = new List<short>();
            foreach (var (tone, ms) in parts)
                for (int i = 0; i < ms * 8; i++)
                    list.Add(tone ? (short)(Math.Sin(i * 2 * Math.PI * 400 / 8000) * 12000) : (short)0);
            return list.ToArray();
        }

        private static double Duration(byte[] wav) =>
            (double)typeof(MainWindowViewModel).GetMethod("GetWavDurationSeconds", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, new object[] { wav })!;

        [Fact]
        public void Wav_duration_comes_from_the_fmt_and_data_chunks()
        {
            // 4000 samples are 8000 data bytes, which at 16000 bytes per second is 0.5 s.
            Assert.Equal(0.5, Duration(Wav(Signal((true, 500)))), 3);
            Assert.Equal(0.25, Duration(Wav(Signal((true, 250)), extraFmt: 2)), 3);
            Assert.Equal(0, Duration(new byte[] { 1, 2, 3 }));
            var noData = Wav(Signal((true, 100)));
            // 36 bytes keep the 12-byte RIFF header and the 24-byte fmt chunk, leaving no data
            // chunk.
            Array.Resize(ref noData, 36);
            Assert.Equal(0, Duration(noData));
        }

        [Fact]
        public void Silence_is_trimmed_at_the_edges_and_long_internal_gaps_shortened()
        {
            var edges = WavSilenceTrimmer.Trim(Wav(Signal((false, 500), (true, 300), (false, 500))));
            Assert.Equal(0.3 + 0.04 + 0.04, Duration(edges), 2);

            var gap = WavSilenceTrimmer.Trim(Wav(Signal((true, 300), (false, 600), (true, 300))));
            Assert.Equal(0.3 + 0.12 + 0.3, Duration(gap), 2);

            var shortGap = Wav(Signal((true, 300), (false, 150), (true, 300)));
            // A 150 ms gap is left alone, and the same array instance comes back.
            Assert.Same(shortGap, WavSilenceTrimmer.Trim(shortGap));

            var floatWav = Wav(Signal((false, 500), (true, 300)), format: 3);
            Assert.Same(floatWav, WavSilenceTrimmer.Trim(floatWav));
            var junk = new byte[100];
            Assert.Same(junk, WavSilenceTrimmer.Trim(junk));
        }

        [AvaloniaFact]
        public void Dubbed_clip_is_sped_up_to_its_slot_but_never_past_1_35()
        {
            using var app = new AppHarness();
            var play = typeof(MainWindowViewModel).GetMethod("PlayWavBytes", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var playerField = typeof(MainWindowViewModel).GetField("_ttsMediaPlayer", BindingFlags.NonPublic | BindingFlags.Instance)!;
            var clip = Wav(Signal((true, 2000)));

            float RateFor(double? slotSeconds)
            {
                using var cts = new CancellationTokenSource(300);
                play.Invoke(app.Vm, new object?[] { clip, slotSeconds.HasValue ? TimeSpan.FromSeconds(slotSeconds.Value) : null, cts.Token });
                return ((LibVLCSharp.Shared.MediaPlayer)playerField.GetValue(app.Vm)!).Rate;
            }

            Assert.Equal(1f, RateFor(null));
            Assert.Equal(1f, RateFor(3));
            // A 2 s clip in a 1.6 s slot needs 2 / 1.6 = 1.25; a 1 s slot would need 2.0 and is
            // held at 1.35.
            Assert.Equal(2 / 1.6f, RateFor(1.6), 2);
            Assert.Equal(1.35f, RateFor(1), 2);
        }

        [AvaloniaFact]
        public void Smoothed_progress_never_shows_100_before_the_real_report()
        {
            var type = typeof(MainWindowViewModel).GetNestedType("SmoothProgressTracker", BindingFlags.NonPublic)!;
            var shown = new List<double>();
            // The callback records each shown percentage.
            var tracker = Activator.CreateInstance(type, new Action<double, int, int>((p, _, _) => shown.Add(p)))!;
            var report = type.GetMethod("ReportReal")!;
            var tick = type.GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!;

            // 0 of 4 then 3 of 4 (75 %); the sleep and ticks let the shown value creep past 75
            // without reaching 100.
            report.Invoke(tracker, new object[] { 0, 4 });
            Thread.Sleep(50);
            report.Invoke(tracker, new object[] { 3, 4 });
            Thread.Sleep(400);
            for (int i = 0; i < 5; i++) tick.Invoke(tracker, null);
            Assert.All(shown, p => Assert.True(p < 100));
            Assert.True(shown[^1] > 75);

            report.Invoke(tracker, new object[] { 4, 4 });
            Assert.Equal(100, shown[^1]);
            type.GetMethod("Stop")!.Invoke(tracker, null);
        }
    }
}
