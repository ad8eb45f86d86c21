/*
 * Strips every hyphen from a value's text, so "a-b-c" becomes "abc" and null gives an empty
 * string.
 */
namespace Belnetia.Pridavex.Web.App_Helpers
{
    public static class StringExtensions
    {
         public static string UnDash(this object value)
         {
             // Other objects are stripped through their ToString text.
             return UnDash(value?.ToString() ?? string.Empty);
         }
         public static string UnDash(this string value)
         {
             return (value ?? string.Empty).Replace("-", string.Empty);
         }
    }
}
