/*
 * Unit tests of the models and parsers that the jobs rely on, with no UI or helper service. They
 * cover Playlist navigation in each PlaybackMode, keeping the current item through moves and
 * removals, SrtParser reading SRT and WebVTT with its repairs, the boundaries of
 * SubtitleTrack.GetCurrent, and the splitting done by JapaneseTokenizer. Three builds the shared
 * three-item playlist and hands back, through an out parameter, a list of every item passed to
 * CurrentItemChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NordaFen.Models;
using NordaFen.Services;
using Xunit;

namespace NordaFen.Tests
{
    /// <summary>The rules the jobs rest on: playlist navigation, parsing, word splitting, current subtitle.</summary>
    public class RuleTests
    {
        /// <summary>
        /// The handler is attached after the three adds, so the list records only changes made
        /// later by the test.
        /// </summary>
        private static Playlist Three(out List<MediaItem?> changes)
        {
            var p = new Playlist();
            foreach (var f in new[] { "a.mp4", "b.mp4", "c.mp4" }) p.Add(f);
            var seen = new List<MediaItem?>();
            p.CurrentItemChanged += i => seen.Add(i);
            changes = seen;
            return p;
        }

        [Fact]
        public void Playlist_linear_stops_at_the_ends_and_loop_all_wraps()
        {
            var p = Three(out var changes);
            // In linear mode, Previous at the start and Next at the end do nothing: only
            // SelectItem(2) is recorded, and the index stays 2.
            p.Previous();
            p.SelectItem(2);
            p.Next();
            Assert.Equal(2, p.CurrentIndex);
            Assert.Single(changes);

            p.Mode = PlaybackMode.LoopAll;
            // LoopAll wraps in both directions: Next from the last item goes to 0, and Previous
            // from 0 goes to 2.
            p.Next();
            Assert.Equal(0, p.CurrentIndex);
            p.Previous();
            Assert.Equal(2, p.CurrentIndex);

            p.Mode = PlaybackMode.LoopOne;
            // LoopOne keeps Next on the current item.
            p.Next();
            Assert.Equal(2, p.CurrentIndex);
            Assert.Same(p.Items[2], changes.Last());
        }

        [Fact]
        public void Playlist_shuffle_visits_every_item_once_per_round()
        {
            var p = Three(out _);
            p.Mode = PlaybackMode.Shuffle;
            var seen = new HashSet<int>();
            // Three Next calls in shuffle must give three different indices, that is, one full
            // round with no repeats.
            for (int i = 0; i < 3; i++) { p.Next(); seen.Add(p.CurrentIndex); }
            Assert.Equal(3, seen.Count);
        }

        [Fact]
        public void Playlist_keeps_the_current_item_through_moves_and_removals()
        {
            var p = Three(out _);
            p.SelectItem(1);
            var b = p.CurrentItem;
            // Moving a from index 0 to the end gives b, c, a. The current item is held by
            // reference, so its index follows it to 0.
            p.Move(0, 2);
            Assert.Same(b, p.CurrentItem);
            Assert.Equal(0, p.CurrentIndex);
            // Moving a from 2 back to 0 gives a, b, c, which pushes b to index 1.
            p.Move(2, 0);
            Assert.Equal(1, p.CurrentIndex);

            int removedEvents = 0;
            p.CurrentItemRemoved += () => removedEvents++;
            // Removing a, which sits ahead of b, only shifts b and raises no removal event.
            p.RemoveAt(0);
            Assert.Same(b, p.CurrentItem);
            // Removing b, the current item, raises CurrentItemRemoved once and makes c current,
            // the item that took its index; Title is the file name without its extension.
            p.RemoveAt(0);
            Assert.Equal(1, removedEvents);
            Assert.Equal("c", p.CurrentItem!.Title);
            // Removing the last item leaves no current item and an index of -1.
            p.RemoveAt(0);
            Assert.Null(p.CurrentItem);
            Assert.Equal(-1, p.CurrentIndex);
        }

        [Fact]
        public void SrtParser_repairs_end_times_and_drops_empty_cues()
        {
            // Cue 1 ends before it starts, cue 2 has no text, cue 3 has an unreadable end time,
            // and cue 4 uses CRLF line endings, italic tags and two text lines.
            var track = new SrtParser().Parse(
                "1\n00:00:05,000 --> 00:00:04,000\nBackwards\n\n" +
                "2\n00:00:06,000 --> 00:00:07,500\n\n\n" +
                "3\n00:00:08,000 --> nonsense\nNo end\n\n" +
                "4\r\n00:01:00,250 --> 00:01:02,000\r\n<i>Two</i>\r\nlines\r\n");
            // The empty cue is dropped, tags are stripped, and the two lines are joined with a
            // single "\n".
            Assert.Equal(new[] { "Backwards", "No end", "Two\nlines" }, track.Items.Select(i => i.text));
            // A backwards end becomes start plus 1 ms: 5000 + 1 = 5001.
            Assert.Equal(TimeSpan.FromMilliseconds(5001), track.Items[0].endTime);
            // A missing end becomes start plus 2 s: 8000 + 2000 = 10000.
            Assert.Equal(TimeSpan.FromMilliseconds(10000), track.Items[1].endTime);
            Assert.Equal(TimeSpan.FromMilliseconds(60250), track.Items[2].startTime);
        }

        [Fact]
        public void SrtParser_reads_webvtt_and_gives_nothing_for_other_formats()
        {
            // The header, the NOTE block and the cue id are skipped; both mm:ss.fff and
            // hh:mm:ss.fff times are read; cue settings after the end time are ignored and tags
            // are stripped.
            var vtt = new SrtParser().Parse("WEBVTT\n\nNOTE a comment\n\ncue-1\n00:01.500 --> 00:03.000 align:start\nHello <b>there</b>\n\n01:00:00.000 --> 01:00:01.000\nLate\n");
            Assert.Equal(new[] { "Hello there", "Late" }, vtt.Items.Select(i => i.text));
            Assert.Equal(TimeSpan.FromMilliseconds(1500), vtt.Items[0].startTime);
            Assert.Equal(TimeSpan.FromHours(1), vtt.Items[1].startTime);

            // Script-style input with sections and Dialogue lines yields an empty track rather
            // than an exception.
            Assert.Empty(new SrtParser().Parse("[Script Info]\nTitle: x\n\n[Events]\nDialogue: 0,0:00:01.00,0:00:02.00,Default,,0,0,0,,Hi").Items);
        }

        [Fact]
        public void Current_subtitle_is_found_at_both_inclusive_ends_and_not_between()
        {
            var track = new SubtitleTrack();
            track.Add(new SubtitleItem(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), "one"));
            track.Add(new SubtitleItem(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3), "two"));
            track.Add(new SubtitleItem(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(5), "three"));
            // Both ends count: at 2 s, where "one" ends and "two" starts, the earlier cue wins.
            // 3.5 s falls in a gap and 0.999 s comes before the first cue.
            Assert.Equal("one", track.GetCurrent(TimeSpan.FromSeconds(1))!.text);
            Assert.Equal("one", track.GetCurrent(TimeSpan.FromSeconds(2))!.text);
            Assert.Equal("three", track.GetCurrent(TimeSpan.FromSeconds(5))!.text);
            Assert.Null(track.GetCurrent(TimeSpan.FromSeconds(3.5)));
            Assert.Null(track.GetCurrent(TimeSpan.FromMilliseconds(999)));
        }

        [Fact]
        public void JapaneseTokenizer_splits_by_script_runs()
        {
            // A kanji run keeps the hiragana that follows it (私は, 勉強します), and the final full stop
            // is a token of its own.
            Assert.Equal(new[] { "私は", "日本語を", "勉強します", "。" }, JapaneseTokenizer.Tokenize("私は日本語を勉強します。"));
            // Hiragana after katakana stands alone (を); digits, a lone kanji, Latin letters and
            // each punctuation mark are separate tokens.
            Assert.Equal(new[] { "コーヒー", "を", "2", "杯", "、", "OK", "？" }, JapaneseTokenizer.Tokenize("コーヒーを2杯、OK？"));
            // Spaces separate tokens and are not returned.
            Assert.Equal(new[] { "これ", "は", "テスト" }, JapaneseTokenizer.Tokenize("これ は テスト"));
            Assert.Empty(JapaneseTokenizer.Tokenize(""));
        }
    }
}
