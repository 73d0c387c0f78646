/*
 * The items of one capped directory query and whether the cap cut the list short.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class DirectoryQueryResult<T>
{
    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();
    public bool LimitReached { get; init; }
}
