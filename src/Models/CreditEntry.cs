/*
 * One credit entry with a name, description, license and source URL, each defaulting to an empty
 * string.
 */
namespace NordaFen.Models
{
    public class CreditEntry
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string LicenseName { get; set; } = "";
        public string SourceUrl { get; set; } = "";
    }
}
