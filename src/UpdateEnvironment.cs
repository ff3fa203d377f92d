/*
 * What the running machine offers a release: its Windows version, the installed .NET Framework
 * release number and the update protocol, compared with the minimums a release names.
 */
using System;
using Microsoft.Win32;

namespace SelreRa
{
    public static class UpdateEnvironment
    {
        public static bool Compatible(UpdateRelease release, Version windows, int framework, int protocol)
        {
            return windows >= release.MinimumWindows && framework >= release.MinimumFramework && protocol >= release.MinimumProtocol;
        }
        /// <summary>
        /// The Release value .NET Framework 4.5 and later write, 528040 and up for 4.8; 0 when it
        /// cannot be read.
        /// </summary>
        public static int InstalledFramework()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                return key == null ? 0 : Convert.ToInt32(key.GetValue("Release", 0));
        }
    }
}
