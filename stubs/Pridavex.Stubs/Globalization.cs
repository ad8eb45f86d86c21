// Stand-in for the host vendor's Pridavex.Commons.Utility.Globalization.Xlate (the host's text translation).
// Only the host's source language (English) exists here, so a text translates to itself for every language.
namespace Pridavex.Commons.Utility.Globalization
{
    public static class Xlate
    {
        public static string Translate(string text, int langId)
        {
            return text;
        }
    }
}
