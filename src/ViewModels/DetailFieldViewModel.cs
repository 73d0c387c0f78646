/*
 * Read-only label and value row for a details list. CopyValue holds the text to copy, and
 * IsNavigable requires both a non-blank distinguished name and a kind other than Unknown.
 */
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.ViewModels;

public sealed class DetailFieldViewModel
{
    public string Label { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public string CopyValue { get; init; } = string.Empty;
    public bool CanCopy { get; init; }
    public string NavigationDistinguishedName { get; init; } = string.Empty;
    public DirectoryObjectKind NavigationKind { get; init; }
    public bool IsNavigable => !string.IsNullOrWhiteSpace(NavigationDistinguishedName) && NavigationKind != DirectoryObjectKind.Unknown;
}
