/*
 * Guesses the language of a subtitle track: BuildSample collects its text and Detect runs the
 * LanguageDetection library on it. The library's codes are mapped to the app's two-letter codes
 * for seven languages; anything unmapped, too short or failing gives null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanguageDetection;
using NordaFen.Models;

namespace NordaFen.Services
{
    public static class SubtitleLanguageDetector
    {
        /// <summary>
        /// Accepts both two-letter and three-letter codes in any case, e.g. "fra" and "fre" both
        /// give "fr".
        /// </summary>
        private static readonly Dictionary<string, string> NormalizeToAppCode = new(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = "en", ["eng"] = "en",
            ["fr"] = "fr", ["fra"] = "fr", ["fre"] = "fr",
            ["ja"] = "ja", ["jpn"] = "ja",
            ["es"] = "es", ["spa"] = "es",
            ["pt"] = "pt", ["por"] = "pt",
            ["it"] = "it", ["ita"] = "it",
            ["de"] = "de", ["deu"] = "de", ["ger"] = "de",
        };

        /// <summary>
        /// Built on first use and then shared, so the profiles for all languages load once.
        /// </summary>
        private static readonly Lazy<LanguageDetector> _detector = new(() =>
        {
            var d = new LanguageDetector();
            d.AddAllLanguages();
            return d;
        });

        /// <summary>Renvoie un code de langue de l'appli (en / fr / ja…) ou null si indécis ou hors périmètre.</summary>
        public static string? Detect(string sampleText)
        {
            // Fewer than 20 characters after trimming is treated as too little text to judge.
            if (string.IsNullOrWhiteSpace(sampleText) || sampleText.Trim().Length < 20) return null;
            try
            {
                var code = _detector.Value.Detect(sampleText);
                if (string.IsNullOrEmpty(code)) return null;
                // A detected language outside this table, such as "nld", gives null.
                return NormalizeToAppCode.TryGetValue(code, out var app) ? app : null;
            }
            catch { return null; }
        }

        public static string BuildSample(SubtitleTrack track, int maxChars = 500)
        {
            var sb = new StringBuilder();
            foreach (var item in track.Items)
            {
                // The limit is checked before appending, so the sample can exceed it: 490
                // characters plus a 40-character line and its space gives 531.
                if (sb.Length >= maxChars) break;
                if (!string.IsNullOrWhiteSpace(item.text)) sb.Append(item.text).Append(' ');
            }
            return sb.ToString();
        }
    }
}
