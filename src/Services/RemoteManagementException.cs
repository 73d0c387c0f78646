/*
 * Carries a message meant for display to the user after a remote WMI, registry, file or command
 * call failed, keeping it as the exception message too and wrapping any underlying cause.
 */
using System;

namespace ADHelpdeskExplorer.Services;

public sealed class RemoteManagementException : Exception
{
    public RemoteManagementException(string friendlyMessage, Exception? innerException = null)
        : base(friendlyMessage, innerException)
    {
        FriendlyMessage = friendlyMessage;
    }

    public string FriendlyMessage { get; }
}
