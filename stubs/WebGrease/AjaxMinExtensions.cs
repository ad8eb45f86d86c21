// Stands in for WebGrease's Microsoft.Ajax.Utilities.AjaxMinExtensions: the one member 009's Settings calls.
namespace Microsoft.Ajax.Utilities
{
    public static class AjaxMinExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}
