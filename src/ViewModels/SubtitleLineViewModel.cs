using System.Collections.ObjectModel;

namespace NordaFen.ViewModels
{
    /// <summary>
    /// One line of the shown subtitle, as its words.
    /// </summary>
    public class SubtitleLineViewModel : ViewModelBase
    {
        public ObservableCollection<WordViewModel> Words { get; } = new();
    }
}
