using System.Collections.Generic;
using System.Text;

namespace NordaFen.Services
{
    /// <summary>
    /// Splits Japanese text into clickable words by script runs: kanji together with the kana that
    /// follow them (食べる, 日本語を), hiragana runs, katakana runs (with ー), latin letters and digits,
    /// and each punctuation mark on its own. Spaces only separate.
    /// </summary>
    public static class JapaneseTokenizer
    {
        private enum Script { Space, Kanji, Hiragana, Katakana, Latin, Punctuation }

        public static IEnumerable<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(text)) return tokens;

            var current = new StringBuilder();
            var currentScript = Script.Space;
            bool kanaAfterKanji = false;
            foreach (var c in text)
            {
                var script = Classify(c);
                // Kana after kanji stay in the same word (okurigana, particles); kanji after those
                // kana, every other change of script and every punctuation mark start a new one.
                bool continues = current.Length > 0 && script != Script.Punctuation && script != Script.Space &&
                                 ((script == currentScript && !(script == Script.Kanji && kanaAfterKanji)) ||
                                  (script == Script.Hiragana && currentScript == Script.Kanji));
                if (!continues && current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
                if (script == Script.Space) { currentScript = Script.Space; continue; }
                current.Append(c);
                if (continues && currentScript == Script.Kanji && script == Script.Hiragana)
                {
                    kanaAfterKanji = true;
                }
                else
                {
                    currentScript = script;
                    kanaAfterKanji = false;
                }
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        private static Script Classify(char c)
        {
            if (char.IsWhiteSpace(c)) return Script.Space;
            if ((c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF') || c == '々' || c == '〆') return Script.Kanji;
            if (c >= '\u3041' && c <= '\u309F') return Script.Hiragana;
            if ((c >= '\u30A0' && c <= '\u30FF') || (c >= '\uFF66' && c <= '\uFF9F')) return Script.Katakana;
            if (char.IsLetterOrDigit(c)) return Script.Latin;
            return Script.Punctuation;
        }
    }
}
