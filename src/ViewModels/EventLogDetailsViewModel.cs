/*
 * Presents one event log entry as a list of labelled fields. It copies a summary, the message or a
 * single field to the clipboard. The field list is built once in the constructor from the details
 * object. Each copy action reports either its success text or "Nothing was copied." through
 * StatusMessage.
 */
using System.Collections.ObjectModel;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;
using ADHelpdeskExplorer.Services;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class EventLogDetailsViewModel : ViewModelBase
{
    private readonly ClipboardService _clipboardService;
    private string _statusMessage = "Ready.";

    public ObservableCollection<DetailFieldViewModel> Fields { get; } = new();

    public EventLogDetailsViewModel(WmiEventLogDetails details, ClipboardService clipboardService)
    {
        Details = details;
        _clipboardService = clipboardService;
        CopySummaryCommand = new RelayCommand(CopySummary);
        CopyMessageCommand = new RelayCommand(CopyMessage);
        CopyFieldCommand = new RelayCommand(parameter => CopyField(parameter as DetailFieldViewModel));
        // Fields is filled only here, from Details as it is at construction.
        LoadFields();
    }

    public WmiEventLogDetails Details { get; }
    public string HeaderText => Details.LogName + " " + Details.EventCode;
    public RelayCommand CopySummaryCommand { get; }
    public RelayCommand CopyMessageCommand { get; }
    public RelayCommand CopyFieldCommand { get; }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetProperty(ref _statusMessage, value);
    }

    private void LoadFields()
    {
        AddField("Log", Details.LogName);
        AddField("Record", Details.RecordNumber);
        // A missing time becomes an empty string, which AddField then shows as "Not set".
        AddField("Time", Details.TimeGenerated?.ToString("g") ?? string.Empty);
        AddField("Type", Details.Type);
        AddField("Source", Details.Source);
        AddField("Event ID", Details.EventCode);
        AddField("Category", Details.Category);
        AddField("User", Details.User);
        AddField("Computer", Details.Computer);
        AddField("Insertion strings", Details.InsertionStrings);
        AddField("Data", Details.Data);
    }

    /// <summary>
    /// Blank values display as "Not set", while CopyValue keeps the raw text rather than the
    /// placeholder. CanCopy marks such fields as having nothing to copy.
    /// </summary>
    private void AddField(string label, string value)
    {
        Fields.Add(new DetailFieldViewModel
        {
            Label = label,
            Value = string.IsNullOrWhiteSpace(value) ? "Not set" : value,
            CopyValue = value,
            CanCopy = !string.IsNullOrWhiteSpace(value)
        });
    }

    private void CopySummary()
    {
        StatusMessage = _clipboardService.TrySetText(Details.CopySummary) ? "Copied event summary." : "Nothing was copied.";
    }

    private void CopyMessage()
    {
        StatusMessage = _clipboardService.TrySetText(Details.Message) ? "Copied event message." : "Nothing was copied.";
    }

    private void CopyField(DetailFieldViewModel? field)
    {
        // A null or non-field parameter short-circuits before TrySetText and reports that nothing
        // was copied.
        StatusMessage = field != null && _clipboardService.TrySetText(field.CopyValue)
            ? "Copied " + field.Label + "."
            : "Nothing was copied.";
    }
}
