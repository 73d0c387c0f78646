/*
 * Carries a message meant for display to the user, keeping it as the exception message too and
 * wrapping any underlying cause.
 */
using System;

namespace ADHelpdeskExplorer.Services;

public sealed class AdOperationException : Exception
{
    public AdOperationException(string friendlyMessage, Exception? innerException = null)
        : base(friendlyMessage, innerException)
    {
        FriendlyMessage = friendlyMessage;
    }

    public string FriendlyMessage { get; }
}
