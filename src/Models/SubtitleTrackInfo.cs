/*
 * Names a subtitle track for selection; the name defaults to "Inconnu".
 */
namespace NordaFen.Models
{
    public class SubtitleTrackInfo
    {
        public string Name { get; set; } = "Inconnu";
        public SubtitleTrack Track { get; set; }
    }
}
