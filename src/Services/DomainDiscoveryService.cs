/*
 * Finds the Active Directory domain to work against: the saved domain controller when one is set,
 * otherwise the machine's own domain. It reads RootDSE for the naming context and the controller
 * reached, and reports any failure as a not-connected result with a plain message.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;
using ADHelpdeskExplorer.Models;
using ActiveDirectoryDomain = System.DirectoryServices.ActiveDirectory.Domain;

namespace ADHelpdeskExplorer.Services;

public sealed class DomainDiscoveryService
{
    private readonly LoggingService _logger;

    public DomainDiscoveryService(LoggingService logger)
    {
        _logger = logger;
    }

    public Task<DomainConnectionInfo> DiscoverAsync(AppSettings settings)
    {
        return Task.Run(() =>
        {
            try
            {
                var manualController = string.IsNullOrWhiteSpace(settings.LastSelectedDomainController)
                    ? null
                    : settings.LastSelectedDomainController.Trim();
                string? domainName = null;
                if (manualController == null)
                {
                    using var domain = ActiveDirectoryDomain.GetComputerDomain();
                    domainName = domain.Name;
                }

                var rootDsePath = manualController == null ? "LDAP://RootDSE" : "LDAP://" + manualController + "/RootDSE";
                using var rootDse = new DirectoryEntry(rootDsePath) { AuthenticationType = AuthenticationTypes.Secure };
                var namingContext = rootDse.Properties["defaultNamingContext"].Value?.ToString() ?? string.Empty;
                var dnsHostName = rootDse.Properties["dnsHostName"].Value?.ToString() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(namingContext))
                {
                    throw new InvalidOperationException("RootDSE returned no defaultNamingContext from " + rootDsePath + ".");
                }

                // A manual controller gives no Domain object, so the DNS name comes from the
                // DC= parts of the naming context, e.g. DC=corp,DC=example gives corp.example.
                domainName ??= string.Join(".", namingContext.Split(',')
                    .Select(part => part.Trim())
                    .Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                    .Select(part => part[3..]));
                var controller = manualController ?? dnsHostName;
                var info = new DomainConnectionInfo
                {
                    IsConnected = true,
                    DomainName = domainName,
                    DomainController = controller,
                    DefaultNamingContext = namingContext,
                    LdapRootPath = "LDAP://" + (manualController == null ? string.Empty : manualController + "/") + namingContext,
                    Message = string.IsNullOrWhiteSpace(controller)
                        ? $"Connected to {domainName}."
                        : $"Connected to {domainName} through {controller}."
                };
                _logger.Info($"Domain discovered: {info.DomainName}; Controller={info.DomainController}; Root={info.LdapRootPath}.");
                return info;
            }
            catch (Exception ex)
            {
                _logger.Error("Active Directory domain discovery failed.", ex);
                return DomainConnectionInfo.NotConnected("No Active Directory domain was found. Run the app on a domain-joined machine or set a domain controller in Settings.");
            }
        });
    }
}
