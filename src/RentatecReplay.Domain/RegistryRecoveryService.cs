/*
 * Restores Windows policy registry values, either from a backup file in the given folder or by
 * writing fixed defaults. Every write goes through the injected configurator and is logged to the
 * event log. RestoreRegistry applies each line of the backup file, then deletes the file and logs
 * once. The default methods write 0 to fixed System and Explorer policy values, and the user
 * variant writes under the given SID's hive.
 */
using System;
using System.IO;
using RentatecReplay.Common;
using RentatecReplayService.Interfaces;

namespace RentatecReplay.Domain.Services.Application;

public class RegistryRecoveryService
{
    private const string BackupFileName = "ReplayRegistryBackup.txt";
    private const string PoliciesKey = "\\Microsoft\\Windows\\CurrentVersion\\Policies\\";

    private readonly IRegistryConfigurator _registryConfigurator;
    private readonly string _backupFilePath;

    public RegistryRecoveryService(IRegistryConfigurator registryConfigurator, string systemFolder)
    {
        _registryConfigurator = registryConfigurator;
        _backupFilePath = Path.Combine(systemFolder, BackupFileName);
    }

    public bool RegistryBackupFileExist()
    {
        return File.Exists(_backupFilePath);
    }

    // Each line of the backup file is "full key name|value name|number".
    public void RestoreRegistry()
    {
        foreach (var line in File.ReadAllLines(_backupFilePath))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            var parts = line.Split('|');
            // A line has three parts only if it holds exactly two pipes. For example,
            // "HKEY_USERS\S-1-5-18|Value" splits into two parts and throws. Lines applied before
            // the bad one stay written, and the file is not deleted.
            if (parts.Length != 3 || !int.TryParse(parts[2], out var value))
                throw new FormatException($"Invalid line in {BackupFileName}: {line}");

            SetValue(parts[0], parts[1], value);
        }

        // The file is deleted only after every line has been applied, so a failed restore leaves
        // it in place for another attempt.
        File.Delete(_backupFilePath);
        EventViewerLogger.LogInfoToEv("Registry restored from backup file");
    }

    public void RestoreSystemRegistryDefaultValues()
    {
        SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE" + PoliciesKey + "System", "HideFastUserSwitching", 0);
        EventViewerLogger.LogInfoToEv("System registry default values restored");
    }

    public void RestoreUserRegistryDefaultValues(string userSid)
    {
        // For example, SID S-1-5-18 gives
        // HKEY_USERS\S-1-5-18\Software\Microsoft\Windows\CurrentVersion\Policies\, and System or
        // Explorer is appended to that.
        var policiesKey = $"HKEY_USERS\\{userSid}\\Software" + PoliciesKey;
        foreach (var valueName in new[] { "DisableTaskMgr", "DisableLockWorkstation", "DisableChangePassword" })
            SetValue(policiesKey + "System", valueName, 0);
        foreach (var valueName in new[] { "NoLogoff", "NoClose" })
            SetValue(policiesKey + "Explorer", valueName, 0);

        EventViewerLogger.LogInfoToEv($"User registry default values restored for {userSid}");
    }

    /// <summary>
    /// Each value logs its own entry in the form "key\value = n", so restoring a user writes five
    /// of these before the summary entry.
    /// </summary>
    private void SetValue(string keyName, string valueName, int value)
    {
        _registryConfigurator.SetValue(keyName, valueName, value);
        EventViewerLogger.LogInfoToEv($"{keyName}\\{valueName} = {value}");
    }
}
