/*
 * Prepares a Windows machine to host IIS web sites by enabling web server features and then
 * unlocking two authentication sections of the IIS configuration, logging progress to a file on
 * the desktop. Main reads the edition through the registry and GetProductInfo, classes the machine
 * as workstation or server, and takes one of two paths. On workstations each feature is enabled by
 * its own dism.exe run, and failures are only printed to the console. On servers a single
 * PowerShell command line installs the features, and a non-zero exit ends the run. Both paths then
 * run appcmd twice through PowerShell, and the process returns 1 if any exception is logged and 0
 * otherwise.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace ConfigureIIS7
{
    class Program
    {
        // Win2008R2
        const uint PRODUCT_UNDEFINED = 0x00000000;
        /// <summary>
        /// Edition codes that GetProductInfo may return. The switch in Main sorts them into server
        /// or workstation, grouped here by the Windows release the comments name.
        /// </summary>
        const uint PRODUCT_ULTIMATE = 0x00000001;
        const uint PRODUCT_SERVER_STANDARD = 7;

        // Win10
        const uint PRODUCT_ENTERPRISE = 0x00000004;
        const uint PRODUCT_PRO_WORKSTATION = 161;
        const uint PRODUCT_PROFESSIONAL = 0x00000030;
        const uint PRODUCT_EDUCATION = 0x00000079;

        // Win2012R2
        const uint PRODUCT_SERVER_DATACENTER = 8;
        const uint PRODUCT_SERVER_DATACENTER_CORE = 12;
        const uint PRODUCT_SERVER_STANDARD_CORE = 13;


        /// <summary>
        /// Fills pdwReturnedProductType with the edition code for the given OS and service pack
        /// version. Main passes the running OS major and minor version with service pack 0.0.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = false)]
        public static extern bool GetProductInfo(
             int dwOSMajorVersion,
             int dwOSMinorVersion,
             int dwSpMajorVersion,
             int dwSpMinorVersion,
             out uint pdwReturnedProductType);


        static int Main(string[] args)
        {
            // The log goes to ForestSafeInstall.log on the current user's desktop. AppendText
            // creates the file if it is absent and otherwise appends, so repeated runs add to one
            // log.
            FileInfo file = new FileInfo(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\ForestSafeInstall.log");
            
            using (StreamWriter streamWriter = file.AppendText()) 
            {
              
            // Every failure below, including the explicit throws, lands in the catch at the end.
            // That catch writes the message to the log and makes Main return 1.
            try
            {
                // This one start info and Process object are reused for the server PowerShell
                // script and both appcmd calls. Only Arguments changes between runs, so FileName
                // stays powershell.exe for all of them.
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.UseShellExecute = false;
                psi.RedirectStandardError = false;
                psi.RedirectStandardOutput = true;
                psi.FileName = "powershell.exe";
                string windir = System.Environment.GetEnvironmentVariable("WINDIR");
                string response = "";
                Process process = new Process();
                process.StartInfo = psi;

                streamWriter.WriteLine(DateTime.Now.ToString() + " Installing IIS Roles");
                // The log is flushed after each stage so its progress can be read while the long
                // feature install is still running.
                streamWriter.Flush();

                // Opening the 64-bit view makes a 32-bit build of this program read the native
                // CurrentVersion key. The Wow6432Node path is tried only if that key cannot be
                // opened.
                RegistryKey localMachine64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);// LocalMachine and OpenSubKey has bad Guid inheritance across 64/32bit Chasms
                RegistryKey currentVersionKey = localMachine64.OpenSubKey(@"SOFTWARE\MicroSoft\Windows NT\CurrentVersion", false);
                if (currentVersionKey == null)
                    currentVersionKey = localMachine64.OpenSubKey(@"SOFTWARE\Wow6432Node\MicroSoft\Windows NT\CurrentVersion", false);
                if (currentVersionKey == null)
                    throw new Exception(@"Registry.LocalMachine SOFTWARE\MicroSoft\Windows NT\CurrentVersion is inaccessible");

                // ProductName is used only for the log line below. The workstation or server
                // choice comes from GetProductInfo instead.
                string productName = currentVersionKey.GetValue("ProductName").ToString();



                streamWriter.WriteLine(DateTime.Now.ToString() + " Starting IIS Features Configuration on " + productName);
                streamWriter.WriteLine(DateTime.Now.ToString() + " Adding Features: Estimate 15 minutes.");
                streamWriter.Flush();
                // Workstation install doesn't support IIS-LegacySnapIn, IIS-ManagementConsole or IIS-ManagementScriptingTools

                OperatingSystem os = System.Environment.OSVersion;
                streamWriter.WriteLine(DateTime.Now.ToString() + " OS Build version " + os.Version.Build.ToString());
                uint ProductType;
                // The result here sets ws. For example, a Windows 10 Pro machine reporting 0x30
                // matches PRODUCT_PROFESSIONAL and takes the dism path, while Server Standard Core
                // (13) takes the PowerShell path.
                GetProductInfo(Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, 0, 0, out ProductType);
                bool ws = false;
                switch (ProductType)
                {
                    case PRODUCT_SERVER_STANDARD: 
                    case PRODUCT_SERVER_DATACENTER:
                    case PRODUCT_SERVER_DATACENTER_CORE:
                    case PRODUCT_SERVER_STANDARD_CORE:
                        ws = false; 
                        break;
                    case PRODUCT_ULTIMATE:
                    case PRODUCT_ENTERPRISE:
                    case PRODUCT_PRO_WORKSTATION:
                    case PRODUCT_PROFESSIONAL:
                    case PRODUCT_EDUCATION:
                        ws = true; break;
                    // Any code not listed, including PRODUCT_UNDEFINED, leaves ws false, so
                    // unrecognised editions follow the server path.
                    default: 
                        break;
                }

                streamWriter.WriteLine(DateTime.Now.ToString() + " OS Build version " + os.Version.Build.ToString() + " is workstation ? " + ws.ToString());
                string dsInstall = "";
                if (ws)
                {
                    streamWriter.WriteLine(DateTime.Now.ToString() + " OS Workstation");
                    // https://docs.microsoft.com/en-us/troubleshoot/iis/install-iis-10-on-windows-10
                    string[] webRoles = new string[] {
                        "IIS-WebServerRole", "IIS-WebServer", "IIS-WindowsAuthentication", "IIS-ASPNET45",
                        @"IIS-CommonHttpFeatures", "IIS-StaticContent", "IIS-DefaultDocument", "IIS-DirectoryBrowsing",
                        @"IIS-HttpErrors", "IIS-WebSockets"
                    };

                    // Features are enabled one at a time in array order, each through its own
                    // dism.exe process. This lets the console show a result line per feature.
                    foreach (string winFeature in webRoles)
                    {
                        // /NoRestart keeps dism from rebooting in the middle of the loop. Features
                        // that need a reboot report 3010 instead.
                        string dism_args = "/Online /Enable-Feature /FeatureName:" + winFeature + " /NoRestart";

                        Console.Write("Installing " + winFeature + " .. ");
                        try
                        {
                            // https://docs.microsoft.com/en-us/windows-hardware/manufacture/desktop/dism-image-management-command-line-options-s14
                            using (Process phdl = new Process())
                            {
                                phdl.StartInfo.FileName = "dism.exe";
                                phdl.StartInfo.Arguments = dism_args;
                                phdl.StartInfo.RedirectStandardOutput = true;
                                phdl.StartInfo.UseShellExecute = false;
                                phdl.StartInfo.CreateNoWindow = true;
                                phdl.Start();

                                string result = phdl.StandardOutput.ReadToEnd();
                                phdl.WaitForExit();
                                // Zero and 3010 count as success, 3010 meaning a reboot is
                                // pending; any other code, negative HRESULTs included, throws, but
                                // the catch below only prints it, so the loop moves on to the next
                                // feature.
                                if (phdl.ExitCode != 0 && phdl.ExitCode != 3010)   // success/3010: pending reboot
                                    throw new Exception(winFeature + string.Format(": ({0}) ", phdl.ExitCode) + result);
                                Console.WriteLine("100% Complete");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                        }
                    }

                }
                else
                {
                    // The OS build picks the script. For example, build 9600 is above 7601 and
                    // gets the Install-WindowsFeature script with WebSockets. Build 7601 gets the
                    // older script, which includes Application-Server but no WebSockets.
                    if (os.Version.Build > 7601)  // Server 2012R2
                        dsInstall =
                            @"Install-WindowsFeature -Name Web-Asp-Net45" +
                            @";Import-Module ServerManager; Add-WindowsFeature Web-Server,Web-Windows-Auth" +
                            @"; Add-WindowsFeature Web-Common-Http" +
                            @"; Add-WindowsFeature Web-Static-Content" +
                            @"; Add-WindowsFeature Web-Default-Doc" +
                            @"; Add-WindowsFeature Web-Dir-Browsing" +
                            @"; Add-WindowsFeature Web-Http-Errors" +
                            @"; Add-WindowsFeature RSAT-AD-PowerShell" +
                            @"; Add-WindowsFeature Web-WebSockets" +
                            // declaring a pending reboot will render all script cmdLets invalid afterwards.
                            @";Install-WindowsFeature Web-Server -IncludeManagementTools";
                    else      // Server 2008R2 Standard, Ent, WebOs
                        dsInstall =
                            @"Import-Module ServerManager" +
                            @"; Add-WindowsFeature Web-Server,Web-Windows-Auth,Web-Asp-Net" +
                            @"; Add-WindowsFeature Application-Server" +
                            @"; Add-WindowsFeature Web-Common-Http" +
                            @"; Add-WindowsFeature Web-Static-Content" +
                            @"; Add-WindowsFeature Web-Default-Doc" +
                            @"; Add-WindowsFeature Web-Dir-Browsing" +
                            @"; Add-WindowsFeature Web-Http-Errors" +
                            @"; Add-WindowsFeature RSAT-AD-PowerShell" +
                            // requires reboot and there is fallback for websockets
                            @"; Install-WindowsFeature -name Web-Server -IncludeManagementTools";

                    streamWriter.WriteLine(dsInstall);
                    streamWriter.Flush();
                    // The whole semicolon-joined script is passed as the PowerShell command line,
                    // so its cmdlets run in order in one session.
                    psi.Arguments = dsInstall;
                    process.Start();

                    // Output is read to the end before WaitForExit so a full stdout pipe cannot
                    // stall the child while this process waits on it. Standard error is not
                    // redirected, as nothing here reads it, so it cannot stall the child either.
                    response = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // Splitting on carriage returns writes each output line of the script to the
                    // log through its own WriteLine call.
                    string[] responses = response.Split(new char[] { '\r' });
                    foreach (string res in responses)
                    {
                        streamWriter.WriteLine(res);
                    }

                    // A non-zero PowerShell exit aborts the run before the appcmd steps. This
                    // differs from the workstation path, where feature failures do not stop the
                    // run.
                    if (process.ExitCode != 0)
                        throw new Exception("Failure Exit Code: " + process.ExitCode.ToString());
                }



                // appcmd is started by giving its full path under %WINDIR%\System32\inetsrv to
                // powershell.exe. Unlocking the anonymousAuthentication section lets lower-level
                // configuration files set it.
                psi.Arguments = windir + "\\System32\\inetsrv\\appcmd unlock config /section:anonymousAuthentication";
                streamWriter.WriteLine(psi.Arguments);
                streamWriter.Flush();
                // Reassigning StartInfo is needed on the workstation path, where this Process has
                // not been started yet. On the server path it sets the same object again.
                process.StartInfo = psi;
                process.Start();
                process.WaitForExit();

                response = process.StandardOutput.ReadToEnd();
                // A non-zero appcmd exit throws with the captured output as the message, so the
                // catch logs that output and Main returns 1.
                if (process.ExitCode != 0)
                    throw new Exception("Failure: " + response);
                streamWriter.WriteLine(response);

                // The second unlock repeats the same steps for windowsAuthentication, in the same
                // order: log the command, start it, wait for it, then check the exit code.
                psi.Arguments = windir + "\\System32\\inetsrv\\appcmd unlock config /section:windowsAuthentication";
                streamWriter.WriteLine(psi.Arguments);
                streamWriter.Flush();
                process.StartInfo = psi;
                process.Start();
                process.WaitForExit();

                response = process.StandardOutput.ReadToEnd();
                if (process.ExitCode != 0)
                    throw new Exception("Failure: " + response);
                streamWriter.WriteLine(response);



                streamWriter.WriteLine(DateTime.Now.ToString() + " Completed IIS Resources Pre-Reqs");
                streamWriter.WriteLine("");
                // This only writes a hint to the log. The nnnnnnnnnnnnnn part is printed as it
                // stands, meaning the most recently created folder under that Log directory.
                streamWriter.WriteLine(DateTime.Now.ToString() + " SQL Server logfile location is most recent folder:\n    C:\\Program Files\\Microsoft SQL Server\\110\\Setup Bootstrap\\Log\\nnnnnnnnnnnnn\\SystemConfigurationCheck_Report.htm");
                // Reaching this line means every step that throws on failure has passed, even if
                // some dism features failed on a workstation.
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception message is logged, with no stack trace.
                streamWriter.WriteLine(DateTime.Now.ToString() + " Error " + e.Message);
                return 1;
            }
            }
        }
    }
}
