// Stand-in for the Windows-only Windows.Globalization.Language: a language known by its tag.
namespace Windows.Globalization {
    public sealed class Language {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}
