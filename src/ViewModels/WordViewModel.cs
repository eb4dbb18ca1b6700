namespace NordaFen.ViewModels
{
    /// <summary>
    /// One clickable word of the shown subtitle. SurfaceForm is what is displayed; OriginalText is
    /// the word of the original line that a click translates (they differ in continuous mode). The
    /// phrase translation is shown by the window itself, so it is not kept here.
    /// </summary>
    public class WordViewModel : ViewModelBase
    {
        public WordViewModel(string word, string phraseTranslation, string clickWord)
        {
            SurfaceForm = word;
            OriginalText = clickWord;
        }

        public string SurfaceForm { get; }
        public string OriginalText { get; }
    }
}
