/*
 * Installed program entry: its display name and uninstall string.
 */
namespace Belnetia.Pridavex.Api.Models
{
    public class WindowsAddRemProg
    {
        public string DisplayName { get; set; }

        public string UninstallStr { get; set; }
    }
}
