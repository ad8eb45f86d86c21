/*
 * Finds the first segment of the path in a service's ImagePath registry value under HKLM and
 * builds root folder paths from it. GetBelnetiaRootParentPath returns that segment with a trailing
 * backslash. GetBelnetiaRootPath appends the folder name constant, and GetCommonDirectory builds
 * on that result. A missing key or value, a one-segment path or any exception gives an empty
 * string, which GetCommonDirectory passes on as empty.
 */
using System;
using Microsoft.Win32;

namespace Belnetia.RMM.Common.Paths
{
    /// <summary>
    /// Holds the folder name that GetBelnetiaRootPath appends after the first path segment.
    /// </summary>
    public sealed class Constants
    {
        public const string TelsaTiaDirName = "CaldaTec";
    }
    

    public sealed class PathHelper
    {
        /// <summary>
        /// Returns the first backslash-separated segment of ImagePath plus a backslash, so
        /// C:\Agent\Kserver.exe gives C:\.
        /// </summary>
        public static string GetBelnetiaRootParentPath()
        {
            string basePath = string.Empty;

            string imagePath = string.Empty;

            try
            {
                using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Kserver.exe\\", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (registryKey != null)
                    {
                        using (registryKey)
                        {
                            object registryValue = registryKey.GetValue("ImagePath");
                            if (registryValue != null)
                            {
                                // A value that is not a string, such as a DWORD, makes this cast
                                // throw, and the catch then returns empty.
                                imagePath = (string)registryValue;
                                if (!string.IsNullOrEmpty(imagePath))
                                {
                                    // RemoveEmptyEntries drops the empty pieces that leading or
                                    // doubled backslashes would produce, so paths[0] is the first
                                    // non-empty segment.
                                    string[] paths = imagePath.Split(new string[] {"\\"}, StringSplitOptions.RemoveEmptyEntries);
                                    // At least two segments are required, so a bare file name with
                                    // no folder gives empty instead of the name itself.
                                    if (paths.Length > 1)
                                    {
                                        basePath = string.Format("{0}\\", paths[0]);
                                    }
                                }
                            }
                        }
                    }
                }

                return basePath;
            }
            catch (Exception)
            {
                // basePath is set only as the last step inside the try, so a failed registry read
                // returns empty here.
                return basePath;
            }

        }


        /// <summary>
        /// Same lookup as GetBelnetiaRootParentPath, with the plugin folder name appended instead
        /// of a backslash. It returns empty in the same cases.
        /// </summary>
        public static string GetBelnetiaRootPath()
        {
            string basePath = string.Empty;

            string imagePath = string.Empty;

            try
            {
                using (RegistryKey registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Kserver.exe\\", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (registryKey != null)
                    {
                        using (registryKey)
                        {
                            object registryValue = registryKey.GetValue("ImagePath");
                            if (registryValue != null)
                            {
                                imagePath = (string)registryValue;
                                if (!string.IsNullOrEmpty(imagePath))
                                {
                                    string[] paths = imagePath.Split(new string[] {"\\"}, StringSplitOptions.RemoveEmptyEntries);
                                    if (paths.Length > 1)
                                    {
                                        // For C:\Agent\Kserver.exe this gives C:\CaldaTec, with no
                                        // trailing backslash.
                                        basePath = string.Format("{0}\\{1}", paths[0], Constants.TelsaTiaDirName);
                                    }
                                }
                            }
                        }
                    }
                }

                return basePath;
            }
            catch (Exception)
            {
                return basePath;
            }
        }


        /// <summary>
        /// Returns the root path with \Common appended, such as C:\CaldaTec\Common, or empty when
        /// the root lookup is empty, so callers must check for empty.
        /// </summary>
        public static string GetCommonDirectory()
        {
            string rootPath = GetBelnetiaRootPath();

            // Without this check an empty root would produce the relative path \Common.
            if (!string.IsNullOrEmpty(rootPath))
            {
                return string.Format("{0}\\Common", rootPath);
            }
            return string.Empty;
        }
    }
}
