/*
 * Runs the two console programs through the stubs/run script with a fake Mono registry and a
 * temporary home, then checks each run's exit code, standard output and the one log file left on
 * the Desktop. Each test writes registry keys with Key, then calls Run with environment variables
 * such as a product type, an exit code or an error volume. Because xUnit makes a new instance for
 * every test, each test starts with its own empty home and registry folders.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

// One class: stubs/run builds its library on first use, and classes would run in parallel.
public class ProgramTests
{
    /// <summary>
    /// Goes four levels up from the test output folder, so with output in
    /// tests/bin/Debug/&lt;framework&gt;/ it lands on the folder that holds tests, ConfigureIIS7
    /// and stubs.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string ConfigureIIS7 = Path.Combine(Root, "ConfigureIIS7/bin/Debug/net48/ConfigureIIS7.exe");
    static readonly string CheckHostingBundle = Path.Combine(Root, "CheckHostingBundle/bin/Debug/net48/CheckHostingBundle.exe");
    const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    const string Uninstall = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    readonly string home = Directory.CreateTempSubdirectory().FullName;
    readonly string registry = Directory.CreateTempSubdirectory().FullName;

    // Writes a key of HKLM as Mono keeps it: a lower-case folder holding values.xml.
    void Key(string path, string? name = null, string? value = null)
    {
        // For example, CurrentVersion becomes LocalMachine/software/microsoft/windows
        // nt/currentversion under the registry folder.
        string folder = Path.Combine(registry, "LocalMachine", path.ToLowerInvariant().Replace('\\', '/'));
        Directory.CreateDirectory(folder);
        // With no name the key is written with an empty values element, so it exists but holds
        // nothing, as with the bare Uninstall key and the nameless entry.
        string values = name == null ? "" : $"<value name=\"{name}\" type=\"string\">{value}</value>\n";
        // Each call overwrites values.xml, so a key keeps only the last value written to it.
        File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>\n" + values + "</values>\n");
    }

    (int exit, string output, string log) Run(string exe, params (string name, string value)[] env)
    {
        var psi = new ProcessStartInfo(Path.Combine(Root, "stubs/run"), exe) { RedirectStandardOutput = true };
        // These are cleared from the inherited environment so that only the pairs passed in env
        // can steer a run.
        foreach (string name in new[] { "PRODUCT_TYPE", "DISM_EXIT", "POWERSHELL_EXIT", "POWERSHELL_ERRORS", "WINDIR" })
            psi.Environment.Remove(name);
        psi.Environment["HOME"] = home;
        psi.Environment["MONO_REGISTRY_PATH"] = registry;
        foreach (var (name, value) in env)
            psi.Environment[name] = value;
        using Process process = Process.Start(psi)!;
        // A hung run is killed, so it fails on its exit code rather than stalling the tests.
        if (!process.WaitForExit(60000))
            process.Kill(true);
        string output = process.StandardOutput.ReadToEnd();
        // The wait without a timeout makes sure the process has ended, even after a kill, before
        // ExitCode is read.
        process.WaitForExit();
        // Directory.GetFiles throws if Desktop was never created, so every run must make that
        // folder.
        string[] logs = Directory.GetFiles(Path.Combine(home, "Desktop"));
        // The log is empty unless exactly one file is on the Desktop, which makes the Contains
        // checks fail rather than pick one of several logs.
        return (process.ExitCode, output, logs.Length == 1 ? File.ReadAllText(logs[0]) : "");
    }

    [Fact]
    public void ConfigureIIS7OnServerRunsServerManagerAndUnlocksBothSections()
    {
        Key(CurrentVersion, "ProductName", "Windows Server 2019 Standard");
        var (exit, _, log) = Run(ConfigureIIS7);
        Assert.Equal(0, exit);
        Assert.Contains("is workstation ? False", log);
        Assert.Contains("Add-WindowsFeature Web-Server", log);
        Assert.Contains(@"\System32\inetsrv\appcmd unlock config /section:anonymousAuthentication", log);
        Assert.Contains(@"\System32\inetsrv\appcmd unlock config /section:windowsAuthentication", log);
        Assert.Contains("Completed IIS Resources Pre-Reqs", log);
    }

    [Theory]
    [InlineData("161")]
    [InlineData("48")]  // Professional
    [InlineData("121")] // Education
    public void ConfigureIIS7OnWorkstationEnablesEachFeatureWithDism(string productType)
    {
        Key(CurrentVersion, "ProductName", "Windows 11 Enterprise");
        var (exit, output, log) = Run(ConfigureIIS7, ("PRODUCT_TYPE", productType));
        Assert.Equal(0, exit);
        // The match must count exactly ten, which is one 100% line for each feature installed.
        Assert.Equal(10, Regex.Matches(output, @"Installing IIS-[\w-]+ \.\. 100% Complete").Count);
        Assert.Contains("OS Workstation", log);
        Assert.DoesNotContain("Add-WindowsFeature", log);
    }

    [Fact]
    public void ConfigureIIS7OnServerIsNotStalledByPowerShellErrorOutput()
    {
        Key(CurrentVersion, "ProductName", "Windows Server 2019 Standard");
        var (exit, _, log) = Run(ConfigureIIS7, ("POWERSHELL_ERRORS", "200000"));
        Assert.Equal(0, exit);
        Assert.Contains("Completed IIS Resources Pre-Reqs", log);
    }

    [Fact]
    public void ConfigureIIS7PrintsEachFailedFeatureAndGoesOnToUnlock()
    {
        Key(CurrentVersion, "ProductName", "Windows 11 Enterprise");
        var (exit, output, log) = Run(ConfigureIIS7, ("PRODUCT_TYPE", "161"), ("DISM_EXIT", "87"));
        Assert.Equal(0, exit);
        // The backreference requires each failure line to name the same feature as its Installing
        // prefix, followed by the (87) exit code.
        Assert.Equal(10, Regex.Matches(output, @"Installing (IIS-[\w-]+) \.\. \1: \(87\) ").Count);
        Assert.Contains("/section:windowsAuthentication", log);
        Assert.Contains("Completed IIS Resources Pre-Reqs", log);
    }

    [Fact]
    public void ConfigureIIS7FailsWithoutCurrentVersionKey()
    {
        // Writing only Uninstall creates the LocalMachine tree but leaves CurrentVersion absent.
        Key(Uninstall);
        var (exit, _, log) = Run(ConfigureIIS7);
        Assert.Equal(1, exit);
        Assert.Contains(@"Error Registry.LocalMachine SOFTWARE\MicroSoft\Windows NT\CurrentVersion is inaccessible", log);
    }

    [Fact]
    public void ConfigureIIS7FailsWhenPowerShellFails()
    {
        Key(CurrentVersion, "ProductName", "Windows Server 2019 Standard");
        var (exit, _, log) = Run(ConfigureIIS7, ("POWERSHELL_EXIT", "1"));
        Assert.Equal(1, exit);
        Assert.Contains("Error Failure Exit Code: 1", log);
        Assert.DoesNotContain("Completed IIS Resources Pre-Reqs", log);
    }

    [Fact]
    public void CheckHostingBundleExitsZeroOnlyWhenTheBundleIsListed()
    {
        // With no keys at all, the check fails.
        Assert.Equal(1, Run(CheckHostingBundle).exit);

        // A hosting entry for 8.0.10 and a key with no DisplayName do not count.
        Key(Uninstall + @"\{other}", "DisplayName", "Microsoft .NET 8.0.10 - Windows Server Hosting");
        Key(Uninstall + @"\nameless");
        Assert.Equal(1, Run(CheckHostingBundle).exit);

        // The name differs in case and still counts, so the match ignores case.
        Key(Uninstall + @"\{bundle}", "DisplayName", "MICROSOFT .NET 8.0.11 - windows server hosting");
        Assert.Equal(0, Run(CheckHostingBundle).exit);
    }
}
