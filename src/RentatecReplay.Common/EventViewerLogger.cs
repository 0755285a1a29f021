/*
 * Writes each message to the Windows event log under a fixed source, then passes it, with an
 * [Error] or [Info] prefix, to the matching hook if one is set.
 */
using System;
using System.Diagnostics;

namespace RentatecReplay.Common;

public static class EventViewerLogger
{
    private const string Source = "ReplayRegistryResetter";

    public static Action<string, Exception> OnError { get; set; }
    public static Action<string> OnInformation { get; set; }

    public static void LogErrorToEv(string message, Exception exception)
    {
        // The exception's full text, including its stack trace, follows the message on a new line.
        EventLog.WriteEntry(Source, $"{message}{Environment.NewLine}{exception}", EventLogEntryType.Error);
        OnError?.Invoke($"[Error] {message}", exception);
    }

    public static void LogInfoToEv(string message)
    {
        EventLog.WriteEntry(Source, message, EventLogEntryType.Information);
        OnInformation?.Invoke($"[Info] {message}");
    }
}
