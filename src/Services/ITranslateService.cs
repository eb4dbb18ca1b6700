/*
 * Declares asynchronous translation of text into a named target language.
 */
using System.Threading.Tasks;

namespace NordaFen.Services;

public interface ITranslateService
{
    Task<string> TranslateAsync(string text, string targetLanguage);
}
