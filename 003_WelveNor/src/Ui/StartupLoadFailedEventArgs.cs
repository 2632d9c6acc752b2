/*
 * Carries the exception from a failed startup load; Message is empty when the exception is null.
 */
using System;

namespace WelveNor.Ui;

public sealed class StartupLoadFailedEventArgs : EventArgs
{
    public StartupLoadFailedEventArgs(Exception error)
    {
        Error = error;
    }

    public Exception Error { get; private set; }
    public string Message => Error == null ? string.Empty : Error.Message;
}
