/*
 * A transcription segment with start and end in seconds, as floats, plus its text.
 */
namespace NordaFen.Models
{
    public class SubtitleSegment
    {
        public float Start { get; set; }
        public float End { get; set; }
        public string Text { get; set; } = string.Empty;
    }
}
