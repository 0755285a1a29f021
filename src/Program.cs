/*
 * Restores Windows registry settings from a console window. It first routes the shared log output
 * to colored console lines, then restores from a registry backup file if one is found under the
 * system folder. Without a backup, it asks whether Ctrl+Alt+Del misbehaves and, on yes, resets
 * system defaults and the chosen user's defaults by SID. Run ends by waiting for a key and exiting
 * with 0, or with 1 after an error is logged.
 */
using System;
using System.Security.Principal;
using System.Text.RegularExpressions;
using RentatecReplay.Common;
using RentatecReplay.Domain.Services.Application;
using RentatecReplayService.Interfaces;
using RentatecReplayService.Services;

namespace ReplayRegistryResetter;

public class Program
{
    public static void Main(string[] args)
    {
        new App().Run();
    }
}

public class App
{
    public void Run()
    {
        try
        {
            // Runs first so the console handlers are set before the recovery service is created or
            // used.
            SetupLogger();
            WriteInfo(
                "Please restart the computer after after executing ReplayRegistryResetter to ensure that the changes take effect.");
            WriteInfo("");
            WriteInfo("Trying to find registry backup file...");
            var registryRecoveryService = new RegistryRecoveryService(new RegistryConfigurator(),
                Environment.GetFolderPath(Environment.SpecialFolder.System));

            if (registryRecoveryService.RegistryBackupFileExist())
                registryRecoveryService.RestoreRegistry();
            else
            {
                WriteInfo("No registry backup file found!");
                RestoreDefaultValues(registryRecoveryService);
            }

            ExitWithWait(0);
        }
        catch (Exception e)
        {
            EventViewerLogger.LogErrorToEv("Error when recovering registry", e);

            ExitWithWait(1);
        }
    }

    private void RestoreDefaultValues(RegistryRecoveryService recoveryService)
    {
        WritePrompt(
            "Is there anything NOT working as expected when you press CTRL+ALT+DEL? (Y=Yes/N=No)");
        var yesNoInput = Console.ReadLine().ToUpper();

        // Only "Y" or "YES", in any letter case, continue; any other answer leaves the registry
        // untouched.
        if (yesNoInput != "Y" && yesNoInput != "YES")
            return;

        WritePrompt(
            "Under what user did you run Northwind Locked down browser? (Please type in username followed by ENTER)");
        var userName = Console.ReadLine();

        if (string.IsNullOrWhiteSpace(userName)) userName = WindowsIdentity.GetCurrent().Name;

        string userSid = null;
        try
        {
            // Translate resolves the account name to a SID and throws if it cannot; the pattern
            // check rejects a result of any other type.
            if (new NTAccount(userName).Translate(typeof(SecurityIdentifier)) is not SecurityIdentifier sid)
                throw new ArgumentException();

            userSid = sid.Value;
        }
        catch (Exception e)
        {
            // Logs only the inner message, then rethrows so Run logs again and exits with code 1.
            EventViewerLogger.LogErrorToEv($"Cannot find user {userName}", new Exception(e.Message));
            throw;
        }

        WriteInfo("");
        recoveryService.RestoreSystemRegistryDefaultValues();
        WriteInfo("");
        recoveryService.RestoreUserRegistryDefaultValues(userSid);
    }

    private void SetupLogger()
    {
        // Silences the plain Logger, so only EventViewerLogger messages reach the console.
        Logger.OnError = (_, _) => { };
        Logger.OnInformation = _ => { };

        var regexDebug = new Regex("^\\[Debug\\] ");
        var regexError = new Regex("^\\[Error\\] ");
        var regexPrefix = new Regex("^\\[(Info|Debug|Error)\\] ");

        // Colors by prefix: "[Error] Disk full" prints "Disk full" in red, while "[Info] x" and
        // unprefixed text print in white.
        EventViewerLogger.OnInformation = message =>
        {
            message = message ?? "";
            var color = regexDebug.IsMatch(message) ? ConsoleColor.DarkGray :
                regexError.IsMatch(message) ? ConsoleColor.Red : ConsoleColor.White;

            WriteConsoleLine(regexPrefix.Replace(message, ""), color);
        };

        // Errors reuse the info handler, so the exception is dropped and the color comes only from
        // the message prefix.
        EventViewerLogger.OnError = (message, _) => { EventViewerLogger.OnInformation(message); };
    }
    
    private void WriteConsoleLine(string line, ConsoleColor color)
    {
        Console.ForegroundColor = color;
        Console.WriteLine(line);
    }

    private void WriteInfo(string msg)
    {
        WriteConsoleLine(msg, ConsoleColor.White);
    }

    private void WritePrompt(string msg)
    {
        WriteConsoleLine(msg, ConsoleColor.Yellow);
    }

    private void ExitWithWait(int exitCode)
    {
        WriteInfo("");
        WritePrompt("Finished, press any key to exit the application");
        Console.ReadKey();
        Environment.Exit(exitCode);
    }
}
