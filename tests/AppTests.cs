/*
 * Runs the built program as a child process, feeds answers on standard input, and checks its exit
 * code, output, event log files and registry values. Mono environment variables point the child's
 * registry at a temporary folder and its event log at the working folder. The static constructor
 * points this process's registry at the same shared folder, so tests can read what the child
 * wrote. Each test uses a fresh working folder, which holds the backup file when one is needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace ReplayRegistryResetter.Tests;

// Mono reads each registry key once per process: no two tests read the same key.
public class AppTests
{
    private static readonly string SharedRegistry = NewFolder();
    private const string Policies = "\\Software\\Microsoft\\Windows\\CurrentVersion\\Policies\\";

    static AppTests() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", SharedRegistry);

    private static string NewFolder() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Closing standard input marks the end of the answers. Output is read in full before waiting
    /// for exit, so a full pipe cannot stall the child.
    /// </summary>
    private static (int, string) Run(string work, string input, string registry = null)
    {
        var startInfo = new ProcessStartInfo(typeof(App).Assembly.Location)
        {
            WorkingDirectory = work, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true
        };
        // Tests that must prove nothing was written pass their own empty registry folder instead
        // of the shared one.
        startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry ?? SharedRegistry;
        startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(work, "log");
        using var process = Process.Start(startInfo);
        process.StandardInput.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static string WithBackup(string backup)
    {
        var work = NewFolder();
        File.WriteAllText(Path.Combine(work, "ReplayRegistryBackup.txt"), backup);
        return work;
    }

    [Fact]
    public void MalformedBackupLineIsLoggedAsErrorAndExitsWithOne()
    {
        var work = WithBackup("HKEY_USERS\\S-1-5-18|Value\n");

        var (exitCode, output) = Run(work, "");

        Assert.Equal(1, exitCode);
        Assert.Contains("Error when recovering registry", output);
        var logEntry = Assert.Single(Directory.GetFiles(Path.Combine(work, "log", "Application")));
        Assert.Contains("Error when recovering registry", File.ReadAllText(logEntry));
    }

    [Fact]
    public void BackupFileIsRestoredAndDeleted()
    {
        // The blank middle line checks that empty lines are skipped rather than rejected.
        var work = WithBackup("HKEY_LOCAL_MACHINE\\SOFTWARE\\T|A|1\n\nHKEY_USERS\\S-1-5-21-7\\T|B|42\n");

        Assert.Equal(0, Run(work, "").Item1);
        Assert.Equal(1, Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\T", "A", null));
        Assert.Equal(42, Registry.GetValue("HKEY_USERS\\S-1-5-21-7\\T", "B", null));
        Assert.False(File.Exists(Path.Combine(work, "ReplayRegistryBackup.txt")));
    }

    [Fact]
    public void DefaultValuesAreRestoredForSystemAndUser()
    {
        // The assertions below expect this account name to resolve to the SID S-1-5-18.
        Assert.Equal(0, Run(NewFolder(), "Y\nNT AUTHORITY\\SYSTEM\n").Item1);

        var user = "HKEY_USERS\\S-1-5-18" + Policies;
        Assert.Equal(0, Registry.GetValue("HKEY_LOCAL_MACHINE" + Policies + "System", "HideFastUserSwitching", null));
        foreach (var name in new[] { "DisableTaskMgr", "DisableLockWorkstation", "DisableChangePassword" })
            Assert.Equal(0, Registry.GetValue(user + "System", name, null));
        foreach (var name in new[] { "NoLogoff", "NoClose" })
            Assert.Equal(0, Registry.GetValue(user + "Explorer", name, null));
    }

    [Theory]
    [InlineData("N\n", "", 0)]
    [InlineData("Y\nNoSuchUser\n", "Cannot find user NoSuchUser", 1)]
    public void NoValueIsWrittenWithoutYesAndKnownUser(string input, string expectedOutput, int expectedExitCode)
    {
        var registry = NewFolder();

        var (exitCode, output) = Run(NewFolder(), input, registry);

        Assert.Equal(expectedExitCode, exitCode);
        Assert.Contains(expectedOutput, output);
        // Mono keeps registry values in values.xml files, so finding none under the fresh folder
        // means no value was written.
        Assert.Empty(Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories));
    }
}
