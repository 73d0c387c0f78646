/*
 * The outcome of one remote action or failed load step, with the output a command wrote when it
 * was collected.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class RemoteActionResult
{
    public string Action { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public bool Succeeded { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public DateTime CompletedAt { get; set; }
    public string Output { get; set; } = string.Empty;
}
