/*
 * The domain the app is connected to, as found by DomainDiscoveryService, with the message shown
 * in the status line.
 */
namespace ADHelpdeskExplorer.Models;

public sealed class DomainConnectionInfo
{
    public bool IsConnected { get; init; }
    public string DomainName { get; init; } = string.Empty;
    public string DomainController { get; init; } = string.Empty;
    public string LdapRootPath { get; init; } = string.Empty;
    public string DefaultNamingContext { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;

    public static DomainConnectionInfo NotConnected(string message) => new() { Message = message };
}
