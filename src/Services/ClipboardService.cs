/*
 * Copies text to the Windows clipboard without letting failures escape, reporting success as a
 * boolean and logging any error.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace ADHelpdeskExplorer.Services;

public sealed class ClipboardService
{
    private readonly LoggingService _logger;

    public ClipboardService(LoggingService logger)
    {
        _logger = logger;
    }

    public bool TrySetText(string? text)
    {
        // Null, empty or whitespace-only text is rejected before the clipboard is touched, so
        // blank text never replaces what is there.
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (COMException ex)
        {
            _logger.Error("Clipboard was unavailable.", ex);
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error("Unexpected clipboard error.", ex);
            return false;
        }
    }
}
