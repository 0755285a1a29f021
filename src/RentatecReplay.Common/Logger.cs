/*
 * Holds two settable callbacks, for errors and for information messages.
 */
using System;

namespace RentatecReplay.Common;

public static class Logger
{
    public static Action<string, Exception> OnError { get; set; }
    public static Action<string> OnInformation { get; set; }
}
