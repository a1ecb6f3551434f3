// Stands in for Windows.Globalization.Language (WinRT): a BCP-47 language tag.
namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag)
        {
            LanguageTag = languageTag;
        }

        public string LanguageTag { get; }
    }
}
