/*
 * Reports through the exit code whether an installed product with one exact display name is listed
 * under the 32-bit uninstall registry key: 0 if found, 1 otherwise.
 */
using System;
using Microsoft.Win32;

class Program
{
    static int Main()
    {
        // Only the WOW6432Node view is searched, so entries listed solely under the plain
        // Uninstall path are not found.
        string registryPath = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        string targetDisplayName = "Microsoft .NET 8.0.11 - Windows Server Hosting";

        // Stays 1 if the key is missing, no subkey opens, or nothing matches.
        int exitCode = 1;

        using (RegistryKey uninstallKey = Registry.LocalMachine.OpenSubKey(registryPath))
        {
            if (uninstallKey != null)
            {
                string[] subkeys = uninstallKey.GetSubKeyNames();

                foreach (string subkey in subkeys)
                {
                    using (RegistryKey productKey = uninstallKey.OpenSubKey(subkey))
                    {
                        if (productKey != null)
                        {
                            object displayNameObj = productKey.GetValue("DisplayName");
                            // Case is ignored but the whole name must match, so other versions
                            // fail.
                            if (displayNameObj != null && string.Equals(displayNameObj.ToString(), targetDisplayName, StringComparison.OrdinalIgnoreCase))
                            {
                                exitCode = 0;
                                break;
                            }
                        }

                    }
                }
            }

        }

        return exitCode;
    }
}
