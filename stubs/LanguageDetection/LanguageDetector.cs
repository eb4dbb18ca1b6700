// Stand-in for the LanguageDetection library (not served by NuGet). Only the members that
// SubtitleLanguageDetector calls are here; the detection itself is handed on to the served
// SearchPioneer.Lingua package.
using System;
using System.Collections.Generic;
using System.Linq;
using Lingua;

namespace LanguageDetection
{
    public class LanguageDetector
    {
        private readonly List<Language> _languages = new();
        private Lingua.LanguageDetector? _detector;

        /// <summary>Makes every language that Lingua knows a candidate.</summary>
        public void AddAllLanguages()
        {
            _languages.Clear();
            _languages.AddRange(LanguageInfo.All());
            _detector = null;
        }

        /// <summary>ISO 639-3 code of the text's language (eng, fra, jpn…), or null when undecided.</summary>
        public string? Detect(string text)
        {
            if (_languages.Count < 2) throw new InvalidOperationException("AddAllLanguages must be called first.");
            // The program detects on its UI thread: Lingua's low-accuracy mode (trigram models)
            // loads in about two seconds, where its full models take about twenty.
            _detector ??= LanguageDetectorBuilder.FromLanguages(_languages.ToArray()).WithLowAccuracyMode().Build();
            var language = _detector.DetectLanguageOf(text);
            if (language == Language.Unknown) return null;
            return LanguageInfo.IsoCode6393(language).ToString().ToLowerInvariant();
        }
    }
}
