/*
 * Users and computers found by one combined search, each with its own result-limit flag.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class SearchResponse
{
    public List<AdUserResult> Users { get; } = new();
    public List<AdComputerResult> Computers { get; } = new();
    public bool UserLimitReached { get; set; }
    public bool ComputerLimitReached { get; set; }
    public bool LimitReached => UserLimitReached || ComputerLimitReached;
}
