/*
 * Pairs a language code with its name; ToString returns the name for display.
 */
namespace NordaFen.Models
{
    public class LanguageItem
    {
        public string Code { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
