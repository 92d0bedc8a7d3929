// Stand-in for Unity's localization package (Unity.Localization): the selected locale, which the
// host sets as the game's language setting does.
namespace UnityEngine.Localization
{
    public struct LocaleIdentifier(string code)
    {
        public string Code { get; } = code;
    }

    public class Locale
    {
        public LocaleIdentifier Identifier { get; set; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
