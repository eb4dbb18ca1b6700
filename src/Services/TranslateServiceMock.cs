using System.Threading.Tasks;

namespace NordaFen.Services
{
    /// <summary>
    /// Returns the text tagged with the language code and never calls the backend.
    /// </summary>
    public class TranslateServiceMock
    {
        public Task<string> TranslateAsync(string text, string targetLanguage)
        {
            // Mock translation: prefix by target language code
            return Task.FromResult($"[{targetLanguage}] {text}");
        }
    }
}
