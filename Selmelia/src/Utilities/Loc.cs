namespace Selmelia.Utilities
{
    /// <summary>
    /// Short form for translating a source-text key in the current language.
    /// </summary>
    public static class Loc
    {
        public static string Get(string key) => LocalizationManager.Instance.Translate(key);
    }
}
