/*
 * Wraps the directory reads and writes the helpdesk screens need in async methods that run
 * blocking System.DirectoryServices calls on the thread pool. Each public method first calls
 * EnsureConnected, builds an LDAP filter, and takes one of a few shared paths: Search for capped
 * lists, FindOne for single-object details, CountObjects for totals, or UpdateEntryAsync for
 * writes that bind, change and commit an entry. The Map methods and Get helpers turn raw
 * SearchResult values into models and return empty values when an attribute is missing. Directory
 * errors are logged and rethrown as AdOperationException with a plain-language message;
 * cancellation and other exceptions pass through unchanged.
 */
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Services;

public sealed partial class ActiveDirectoryService
{
    /// <summary>
    /// Attributes fetched for each row of a user search or initial load. These rows use the lighter
    /// list; group membership, photo, manager and password dates are fetched only by
    /// LoadUserDetailsAsync through UserDetailProperties.
    /// </summary>
    private static readonly string[] UserResultProperties =
    [
        "displayName",
        "sAMAccountName",
        "userPrincipalName",
        "mail",
        "title",
        "department",
        "employeeID",
        "description",
        "userAccountControl",
        "distinguishedName",
        "objectGuid",
        "objectSid"
    ];

    /// <summary>
    /// Attributes fetched for computer list rows. LastLogonTimestamp is included so the list can
    /// show it without a details lookup, but memberOf and managedBy are left to
    /// ComputerDetailProperties.
    /// </summary>
    private static readonly string[] ComputerResultProperties =
    [
        "name",
        "cn",
        "dNSHostName",
        "sAMAccountName",
        "operatingSystem",
        "operatingSystemVersion",
        "description",
        "lastLogonTimestamp",
        "userAccountControl",
        "distinguishedName",
        "objectGuid",
        "objectSid"
    ];

    /// <summary>
    /// Full attribute set for one user's details. It includes memberOf, so MapUser fills
    /// DirectGroups, and thumbnailPhoto, which MapUser reads only when includeDetails is true. The
    /// computed account control attribute is listed here so lock state can come from the
    /// server-computed flag.
    /// </summary>
    private static readonly string[] UserDetailProperties =
    [
        "displayName",
        "sAMAccountName",
        "userPrincipalName",
        "mail",
        "title",
        "department",
        "company",
        "physicalDeliveryOfficeName",
        "employeeID",
        "employeeNumber",
        "telephoneNumber",
        "mobile",
        "manager",
        "description",
        "userAccountControl",
        "msDS-User-Account-Control-Computed",
        "pwdLastSet",
        "lastLogonTimestamp",
        "accountExpires",
        "lockoutTime",
        "distinguishedName",
        "objectGuid",
        "objectSid",
        "memberOf",
        "thumbnailPhoto"
    ];

    /// <summary>
    /// Full attribute set for one computer's details; adds managedBy and memberOf to the list-row
    /// attributes.
    /// </summary>
    private static readonly string[] ComputerDetailProperties =
    [
        "name",
        "cn",
        "dNSHostName",
        "sAMAccountName",
        "operatingSystem",
        "operatingSystemVersion",
        "description",
        "managedBy",
        "lastLogonTimestamp",
        "userAccountControl",
        "distinguishedName",
        "objectGuid",
        "objectSid",
        "memberOf"
    ];

    /// <summary>
    /// Shared by group searches, initial loads, nested-group lookups and group details. Because it
    /// includes the multi-valued member attribute, every group row carries its member list even
    /// though MapGroup turns it into Members only for details.
    /// </summary>
    private static readonly string[] GroupProperties =
    [
        "name",
        "cn",
        "sAMAccountName",
        "description",
        "managedBy",
        "groupType",
        "objectGuid",
        "objectSid",
        "memberOf",
        "member",
        "distinguishedName"
    ];

    /// <summary>
    /// GPO attributes shared by search, initial load and details; gPCWQLFilter feeds
    /// ResolveGpoWmiFilter and versionNumber and flags feed the GpoHelper decoders in MapGpo.
    /// </summary>
    private static readonly string[] GpoProperties =
    [
        "displayName",
        "name",
        "cn",
        "gPCFileSysPath",
        "flags",
        "versionNumber",
        "whenCreated",
        "whenChanged",
        "objectGuid",
        "gPCWQLFilter",
        "distinguishedName"
    ];

    /// <summary>
    /// Attributes read from a WMI filter object once ResolveGpoWmiFilter has found it by ID.
    /// </summary>
    private static readonly string[] WmiFilterProperties =
    [
        "displayName",
        "msWMI-Name",
        "msWMI-ID",
        "msWMI-Parm1",
        "msWMI-Parm2",
        "description",
        "distinguishedName"
    ];

    private static readonly string[] OuProperties =
    [
        "name",
        "ou",
        "description",
        "distinguishedName"
    ];

    /// <summary>
    /// Read from every domain and OU object while FindGpoLinks scans gPLink values for one GPO.
    /// </summary>
    private static readonly string[] LinkProperties =
    [
        "name",
        "ou",
        "objectClass",
        "distinguishedName",
        "gPLink"
    ];

    /// <summary>
    /// Minimal attributes used for tree nodes, container children and single-object lookups;
    /// objectClass and objectCategory decide the object kind, and the name attributes feed the
    /// per-kind display-name fallbacks in MapDirectoryObjectInfo.
    /// </summary>
    private static readonly string[] DirectoryObjectProperties =
    [
        "displayName",
        "name",
        "cn",
        "ou",
        "sAMAccountName",
        "dNSHostName",
        "description",
        "objectClass",
        "objectCategory",
        "distinguishedName"
    ];

    private static readonly string[] LastLogonProperties =
    [
        "lastLogon"
    ];

    private readonly LoggingService _logger;

    public ActiveDirectoryService(LoggingService logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Runs the user search and then the computer search one after the other on a single background
    /// task, each with its own result limit and limit flag. A category switched off in settings is
    /// skipped and its list stays empty. Directory failures from either search surface as
    /// AdOperationException and no partial response is returned.
    /// </summary>
    public Task<SearchResponse> SearchAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();

            var response = new SearchResponse();
            // Only leading and trailing spaces are removed; turning the text into a filter is left
            // to AdSearchFilterBuilder.
            var normalized = searchText.Trim();

            if (settings.SearchUsers)
            {
                var users = SearchUsers(normalized, settings, domain, cancellationToken, out var usersLimited);
                response.Users.AddRange(users);
                response.UserLimitReached = usersLimited;
            }

            if (settings.SearchComputers)
            {
                var computers = SearchComputers(normalized, settings, domain, cancellationToken, out var computersLimited);
                response.Computers.AddRange(computers);
                response.ComputerLimitReached = computersLimited;
            }

            _logger.Info($"Search completed. Users={response.Users.Count}; Computers={response.Computers.Count}; LimitReached={response.LimitReached}.");
            return response;
        }, cancellationToken);
    }

    /// <summary>
    /// Looks up one user by exact DN, restricted to person user objects, so a DN belonging to
    /// another kind of object returns null rather than a mismatched model. After mapping, it also
    /// queries every reachable domain controller for lastLogon, which makes this call slower than
    /// the plain attribute lookup.
    /// </summary>
    public Task<AdUserResult?> LoadUserDetailsAsync(string distinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();
            var filter = "(&(objectCategory=person)(objectClass=user)" + LdapFilterHelper.BuildEqualityFilter("distinguishedName", distinguishedName) + ")";
            var result = FindOne(domain, filter, UserDetailProperties);
            if (result is null)
            {
                return null;
            }

            var user = MapUser(result, includeDetails: true);
            // This step runs only after the user was found, and it uses the DN read back from the
            // directory rather than the caller's string.
            user.LastLogonEvidence = LoadUserLastLogonEvidence(user.DistinguishedName, domain, cancellationToken);
            return user;
        }, cancellationToken);
    }

    public Task<AdComputerResult?> LoadComputerDetailsAsync(string distinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();
            // Uses objectCategory=computer so only computer objects match the given DN.
            var filter = "(&(objectCategory=computer)" + LdapFilterHelper.BuildEqualityFilter("distinguishedName", distinguishedName) + ")";
            var result = FindOne(domain, filter, ComputerDetailProperties);
            return result is null ? null : MapComputer(result, includeDetails: true);
        }, cancellationToken);
    }

    /// <summary>
    /// Convenience wrapper that drops the LimitReached flag and returns only the items.
    /// </summary>
    public async Task<IReadOnlyList<AdUserResult>> SearchUsersAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return (await SearchUsersWithMetadataAsync(searchText, settings, domain, cancellationToken)).Items;
    }

    /// <summary>
    /// Unlike SearchAsync, this path does not check the token before searching; cancellation is
    /// observed inside Search while results are enumerated.
    /// </summary>
    public Task<DirectoryQueryResult<AdUserResult>> SearchUsersWithMetadataAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            var users = SearchUsers(searchText.Trim(), settings, domain, cancellationToken, out var limitReached);
            _logger.Info($"User search completed. Results={users.Count}; LimitReached={limitReached}.");
            return new DirectoryQueryResult<AdUserResult>
            {
                Items = users,
                LimitReached = limitReached
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Loads the first page of users without search text, using the initial-load filter, the same
    /// result limit and the same display-name ordering as a search.
    /// </summary>
    public Task<DirectoryQueryResult<AdUserResult>> LoadInitialUsersAsync(
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            var users = LoadInitialUsers(settings, domain, cancellationToken, out var limitReached);
            _logger.Info($"Initial user load completed. Results={users.Count}; LimitReached={limitReached}.");
            return new DirectoryQueryResult<AdUserResult>
            {
                Items = users,
                LimitReached = limitReached
            };
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<AdComputerResult>> SearchComputersAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return (await SearchComputersWithMetadataAsync(searchText, settings, domain, cancellationToken)).Items;
    }

    public Task<DirectoryQueryResult<AdComputerResult>> SearchComputersWithMetadataAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            var computers = SearchComputers(searchText.Trim(), settings, domain, cancellationToken, out var limitReached);
            _logger.Info($"Computer search completed. Results={computers.Count}; LimitReached={limitReached}.");
            return new DirectoryQueryResult<AdComputerResult>
            {
                Items = computers,
                LimitReached = limitReached
            };
        }, cancellationToken);
    }

    public Task<DirectoryQueryResult<AdComputerResult>> LoadInitialComputersAsync(
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            var computers = LoadInitialComputers(settings, domain, cancellationToken, out var limitReached);
            _logger.Info($"Initial computer load completed. Results={computers.Count}; LimitReached={limitReached}.");
            return new DirectoryQueryResult<AdComputerResult>
            {
                Items = computers,
                LimitReached = limitReached
            };
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<AdGroupResult>> SearchGroupsAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return (await SearchGroupsWithMetadataAsync(searchText, settings, domain, cancellationToken)).Items;
    }

    /// <summary>
    /// Groups are sorted by Name after the capped search, so with a limit reached the list is the
    /// first N returned by the server, shown alphabetically, not the alphabetically first N in the
    /// directory.
    /// </summary>
    public Task<DirectoryQueryResult<AdGroupResult>> SearchGroupsWithMetadataAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            var filter = AdSearchFilterBuilder.BuildGroupFilter(searchText.Trim());
            var groups = Search(domain, filter, GroupProperties, settings.SearchResultLimit, MapGroup, cancellationToken, out var limitReached)
                .OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            _logger.Info($"Group search completed. Results={groups.Length}; LimitReached={limitReached}.");
            return new DirectoryQueryResult<AdGroupResult>
            {
                Items = groups,
                LimitReached = limitReached
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Same as the group search but with the filter for the unfiltered first view.
    /// </summary>
    public Task<DirectoryQueryResult<AdGroupResult>> LoadInitialGroupsAsync(
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            var filter = AdSearchFilterBuilder.BuildGroupInitialLoadFilter();
            var groups = Search(domain, filter, GroupProperties, settings.SearchResultLimit, MapGroup, cancellationToken, out var limitReached)
                .OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            _logger.Info($"Initial group load completed. Results={groups.Length}; LimitReached={limitReached}.");
            return new DirectoryQueryResult<AdGroupResult>
            {
                Items = groups,
                LimitReached = limitReached
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Group details reuse GroupProperties; includeDetails makes MapGroup also build the Members
    /// list from the member attribute.
    /// </summary>
    public Task<AdGroupResult?> LoadGroupDetailsAsync(string distinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();
            var filter = "(&(objectCategory=group)" + LdapFilterHelper.BuildEqualityFilter("distinguishedName", distinguishedName) + ")";
            var result = FindOne(domain, filter, GroupProperties);
            return result is null ? null : MapGroup(result, includeDetails: true);
        }, cancellationToken);
    }

    public async Task<IReadOnlyList<AdGpoResult>> SearchGposAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return (await SearchGposWithMetadataAsync(searchText, settings, domain, cancellationToken)).Items;
    }

    public Task<DirectoryQueryResult<AdGpoResult>> SearchGposWithMetadataAsync(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            var filter = AdSearchFilterBuilder.BuildGpoFilter(searchText.Trim());
            var gpos = Search(domain, filter, GpoProperties, settings.SearchResultLimit, MapGpo, cancellationToken, out var limitReached)
                .OrderBy(gpo => gpo.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            _logger.Info($"GPO search completed. Results={gpos.Length}; LimitReached={limitReached}.");
            return new DirectoryQueryResult<AdGpoResult>
            {
                Items = gpos,
                LimitReached = limitReached
            };
        }, cancellationToken);
    }

    public Task<DirectoryQueryResult<AdGpoResult>> LoadInitialGposAsync(
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            var filter = AdSearchFilterBuilder.BuildGpoInitialLoadFilter();
            var gpos = Search(domain, filter, GpoProperties, settings.SearchResultLimit, MapGpo, cancellationToken, out var limitReached)
                .OrderBy(gpo => gpo.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            _logger.Info($"Initial GPO load completed. Results={gpos.Length}; LimitReached={limitReached}.");
            return new DirectoryQueryResult<AdGpoResult>
            {
                Items = gpos,
                LimitReached = limitReached
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Builds a GPO's detail view in steps: the GPO object itself, then every domain and OU linking
    /// to it, then its WMI filter, then the principals in its security filtering. The later steps
    /// log and fall back on failure instead of throwing, so a partial view is returned when one of
    /// them cannot be read.
    /// </summary>
    public Task<AdGpoResult?> LoadGpoDetailsAsync(string distinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();
            var filter = "(&(objectClass=groupPolicyContainer)" + LdapFilterHelper.BuildEqualityFilter("distinguishedName", distinguishedName) + ")";
            var result = FindOne(domain, filter, GpoProperties);
            if (result is null)
            {
                return null;
            }

            var gpo = MapGpo(result, includeDetails: true);
            foreach (var link in FindGpoLinks(domain, gpo.DistinguishedName, cancellationToken))
            {
                gpo.LinkedLocationItems.Add(link);
            }

            // Joined with newlines for a text display; empty when no OU or domain links the GPO.
            gpo.LinkedLocations = gpo.LinkedLocationItems.Count == 0
                ? string.Empty
                : string.Join(Environment.NewLine, gpo.LinkedLocationItems.Select(location => location.DistinguishedName));
            ResolveGpoWmiFilter(domain, gpo, cancellationToken);
            // Reads the ACL through the search result that was just found, so it needs no further
            // search.
            gpo.SecurityFilteringPrincipals = ReadGpoSecurityFiltering(result, gpo.DistinguishedName);
            return gpo;
        }, cancellationToken);
    }

    /// <summary>
    /// Uses a fixed cap of 250 rather than the configured limit, and discards the limit flag, so
    /// callers cannot tell if more OUs matched.
    /// </summary>
    public Task<IReadOnlyList<AdOuResult>> SearchOusAsync(
        string searchText,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<AdOuResult>>(() =>
        {
            EnsureConnected(domain);
            var filter = AdSearchFilterBuilder.BuildOuFilter(searchText.Trim());
            return Search(domain, filter, OuProperties, 250, MapOu, cancellationToken, out _)
                .OrderBy(ou => ou.DistinguishedName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }, cancellationToken);
    }

    /// <summary>
    /// Loads every OU in the domain with no size limit; paging in CreateSearcher lets the server
    /// return them in batches. Results are sorted by DN, which groups siblings by their trailing
    /// path text rather than by tree depth.
    /// </summary>
    public Task<IReadOnlyList<AdOuResult>> LoadAllOusAsync(DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<AdOuResult>>(() =>
        {
            EnsureConnected(domain);
            try
            {
                using var root = CreateRootEntry(domain);
                using var searcher = CreateSearcher(root, "(objectClass=organizationalUnit)", OuProperties, 0);
                using var results = searcher.FindAll();

                var ous = new List<AdOuResult>();
                foreach (SearchResult result in results)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ous.Add(MapOu(result, includeDetails: false));
                }

                return ous
                    .OrderBy(ou => ou.DistinguishedName, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            }
            catch (Exception ex) when (IsDirectoryAccessException(ex))
            {
                _logger.Error("LDAP full OU load failed.", ex);
                throw new AdOperationException(ToFriendlySearchMessage(ex), ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Builds the navigation tree in two passes over one subtree query. The first pass stores a
    /// node per DN in a case-insensitive dictionary, seeded with a root node for the domain itself.
    /// The second pass hangs each node under its parent's node, using the parent DN from the mapper
    /// or, if that is blank, one derived from the DN. Any node whose parent was not returned, such
    /// as a container under an object type not in the filter, is attached to the domain root so
    /// nothing is lost.
    /// </summary>
    public Task<IReadOnlyList<DirectoryContainerNode>> LoadDirectoryContainerTreeAsync(DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<DirectoryContainerNode>>(() =>
        {
            EnsureConnected(domain);

            try
            {
                using var root = CreateRootEntry(domain);
                using var searcher = CreateSearcher(root, "(|(objectClass=organizationalUnit)(objectClass=container)(objectClass=domainDNS))", DirectoryObjectProperties, 0);
                using var results = searcher.FindAll();

                var nodes = new Dictionary<string, DirectoryContainerNode>(StringComparer.OrdinalIgnoreCase);
                var rootNode = new DirectoryContainerNode
                {
                    DisplayName = domain.DomainName,
                    DistinguishedName = domain.DefaultNamingContext,
                    ObjectKind = DirectoryObjectKind.Domain
                };
                // The domain root is built from connection info rather than from the query result,
                // so its name is the domain name and it exists even if the domain object itself is
                // not returned.
                nodes[rootNode.DistinguishedName] = rootNode;

                foreach (SearchResult result in results)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var item = MapDirectoryObjectInfo(result);
                    // Skips results without a DN and the domain object itself, which is already
                    // the root node; without the second check the root would appear as its own
                    // child.
                    if (string.IsNullOrWhiteSpace(item.DistinguishedName) ||
                        string.Equals(item.DistinguishedName, rootNode.DistinguishedName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A later result with the same DN, compared case-insensitively, replaces the
                    // earlier node.
                    nodes[item.DistinguishedName] = new DirectoryContainerNode
                    {
                        DisplayName = item.DisplayName,
                        DistinguishedName = item.DistinguishedName,
                        ParentDistinguishedName = item.ParentDistinguishedName,
                        ObjectKind = item.ObjectKind
                    };
                }

                // The root is excluded here, otherwise it would be added as a child of itself.
                foreach (var node in nodes.Values.Where(node => !string.Equals(node.DistinguishedName, rootNode.DistinguishedName, StringComparison.OrdinalIgnoreCase)))
                {
                    var parentDn = string.IsNullOrWhiteSpace(node.ParentDistinguishedName)
                        ? DistinguishedNameHelper.GetParentDistinguishedName(node.DistinguishedName)
                        : node.ParentDistinguishedName;
                    if (nodes.TryGetValue(parentDn, out var parent))
                    {
                        parent.Children.Add(node);
                    }
                    else
                    {
                        rootNode.Children.Add(node);
                    }
                }

                // Sorting runs after all links are made, because it recurses through the finished
                // child lists.
                SortContainerNodes(rootNode.Children);
                return [rootNode];
            }
            catch (Exception ex) when (IsDirectoryAccessException(ex))
            {
                _logger.Error("LDAP OU/container tree load failed.", ex);
                throw new AdOperationException(ToFriendlySearchMessage(ex), ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Lists objects directly inside one container, one level deep and capped at 1000. Binding
    /// starts at that container, so a bad DN fails here and is reported through
    /// ToFriendlySearchMessage.
    /// </summary>
    public Task<IReadOnlyList<DirectoryObjectInfo>> LoadContainerChildrenAsync(string containerDistinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<DirectoryObjectInfo>>(() =>
        {
            EnsureConnected(domain);

            try
            {
                using var root = CreateEntryByDistinguishedName(domain, containerDistinguishedName);
                // Users, computers, groups, OUs, containers and GPOs are listed; other object
                // classes in the container are left out of the view.
                using var searcher = CreateSearcher(
                    root,
                    "(|(objectClass=user)(objectCategory=computer)(objectCategory=group)(objectClass=organizationalUnit)(objectClass=container)(objectClass=groupPolicyContainer))",
                    DirectoryObjectProperties,
                    1000,
                    SearchScope.OneLevel);
                using var results = searcher.FindAll();

                var children = new List<DirectoryObjectInfo>();
                foreach (SearchResult result in results)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    children.Add(MapDirectoryObjectInfo(result));
                }

                // Ordered by kind text first so each type is grouped, then by display name within
                // the group.
                return children
                    .OrderBy(child => child.ObjectTypeText, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(child => child.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            }
            catch (Exception ex) when (IsDirectoryAccessException(ex))
            {
                _logger.Error("LDAP container contents load failed.", ex);
                throw new AdOperationException(ToFriendlySearchMessage(ex), ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Returns the display info for any single object by DN, or null when no object matches.
    /// </summary>
    public Task<DirectoryObjectInfo?> LoadDirectoryObjectInfoAsync(string distinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();
            // The domain root is answered from connection info without a query, matching the root
            // node built in LoadDirectoryContainerTreeAsync.
            if (string.Equals(distinguishedName, domain.DefaultNamingContext, StringComparison.OrdinalIgnoreCase))
            {
                return new DirectoryObjectInfo
                {
                    DisplayName = domain.DomainName,
                    DistinguishedName = domain.DefaultNamingContext,
                    ObjectKind = DirectoryObjectKind.Domain
                };
            }

            var filter = LdapFilterHelper.BuildEqualityFilter("distinguishedName", distinguishedName);
            var result = FindOne(domain, filter, DirectoryObjectProperties);
            return result is null ? null : MapDirectoryObjectInfo(result);
        }, cancellationToken);
    }

    /// <summary>
    /// Runs four full counting queries one after another, so the totals are not a single
    /// point-in-time snapshot and can take a while on large domains. RefreshedAt is local machine
    /// time taken after all four counts finish.
    /// </summary>
    public Task<DomainStats> GetDomainStatsAsync(DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            return new DomainStats
            {
                UserCount = CountObjects(domain, "(&(objectCategory=person)(objectClass=user))", cancellationToken),
                ComputerCount = CountObjects(domain, "(objectCategory=computer)", cancellationToken),
                GroupCount = CountObjects(domain, "(objectCategory=group)", cancellationToken),
                GpoCount = CountObjects(domain, "(objectClass=groupPolicyContainer)", cancellationToken),
                RefreshedAt = DateTime.Now
            };
        }, cancellationToken);
    }

    /// <summary>
    /// Returns every group the given DN belongs to, directly or through other groups, capped at
    /// 1000. The matching rule OID in the filter is the Active Directory in-chain rule, which makes
    /// the server follow nested membership.
    /// </summary>
    public Task<IReadOnlyList<AdGroupResult>> LoadNestedGroupsAsync(string memberDistinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run<IReadOnlyList<AdGroupResult>>(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();
            // The DN is escaped because characters like parentheses or asterisks in a name would
            // otherwise change the filter's meaning.
            var member = LdapFilterHelper.EscapeFilterValue(memberDistinguishedName);
            var filter = "(&(objectClass=group)(member:1.2.840.113556.1.4.1941:=" + member + "))";

            // No try/catch wraps this search, so directory errors here reach the caller as the raw
            // exception rather than AdOperationException.
            using var root = CreateRootEntry(domain);
            using var searcher = CreateSearcher(root, filter, GroupProperties, 1000);
            using var results = searcher.FindAll();
            var groups = new List<AdGroupResult>();
            foreach (SearchResult result in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                groups.Add(MapGroup(result, includeDetails: false));
            }

            return groups.OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
        }, cancellationToken);
    }

    public Task UnlockUserAsync(string distinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return UpdateEntryAsync("Unlock user", distinguishedName, domain, cancellationToken, entry =>
        {
            // Writing 0 to lockoutTime is the standard way to clear a lockout; the value is
            // written through UpdateEntryAsync and committed there.
            entry.Properties["lockoutTime"].Value = 0;
        });
    }

    public Task ForcePasswordChangeAsync(string distinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return UpdateEntryAsync("Force password change at next logon", distinguishedName, domain, cancellationToken, entry =>
        {
            // A pwdLastSet of 0 marks the password as expired, so the user must change it at next
            // sign-in.
            entry.Properties["pwdLastSet"].Value = 0;
        });
    }

    public Task ResetUserPasswordAsync(
        string distinguishedName,
        string temporaryPassword,
        bool forceChangeAtNextLogon,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return UpdateEntryAsync("Reset user password", distinguishedName, domain, cancellationToken, entry =>
        {
            // The ADSI SetPassword call is sent to the server when invoked, not held for
            // CommitChanges; only the pwdLastSet change below waits for the commit. If the commit
            // then fails, the new password is already in place. Invoke wraps a rejection in
            // TargetInvocationException, so its inner exception is rethrown for the filter in
            // UpdateEntryAsync.
            try
            {
                entry.Invoke("SetPassword", temporaryPassword);
            }
            catch (TargetInvocationException ex) when (ex.InnerException is not null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            if (forceChangeAtNextLogon)
            {
                entry.Properties["pwdLastSet"].Value = 0;
            }
        });
    }

    public Task SetUserEnabledAsync(string distinguishedName, bool enabled, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return SetAccountEnabledAsync("Set user enabled state", distinguishedName, enabled, domain, cancellationToken);
    }

    public Task SetComputerEnabledAsync(string distinguishedName, bool enabled, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return SetAccountEnabledAsync("Set computer enabled state", distinguishedName, enabled, domain, cancellationToken);
    }

    /// <summary>
    /// Moves an object under another container. Both entries are bound on the configured domain
    /// controller when one is set, so the source and target are resolved on the same server.
    /// </summary>
    public Task MoveObjectAsync(string distinguishedName, string targetOuDistinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();
            LogActionStart("Move object", distinguishedName);

            try
            {
                using var source = CreateEntryByDistinguishedName(domain, distinguishedName);
                using var target = CreateEntryByDistinguishedName(domain, targetOuDistinguishedName);
                // MoveTo is followed by CommitChanges on the source entry; any directory error in
                // either step is logged with the action name and reported through
                // ToFriendlyWriteMessage.
                source.MoveTo(target);
                source.CommitChanges();
                LogActionSuccess("Move object", distinguishedName);
            }
            catch (Exception ex) when (IsDirectoryAccessException(ex))
            {
                LogActionError("Move object", distinguishedName, ex);
                throw new AdOperationException(ToFriendlyWriteMessage(ex), ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Adds one DN to the group's member attribute; the change is sent only when UpdateEntryAsync
    /// commits.
    /// </summary>
    public Task AddGroupMemberAsync(string groupDistinguishedName, string memberDistinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return UpdateEntryAsync("Add group member", groupDistinguishedName, domain, cancellationToken, entry =>
        {
            entry.Properties["member"].Add(memberDistinguishedName);
        });
    }

    public Task RemoveGroupMemberAsync(string groupDistinguishedName, string memberDistinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        return UpdateEntryAsync("Remove group member", groupDistinguishedName, domain, cancellationToken, entry =>
        {
            // Removes one DN from the group's member attribute; matching is done on the DN string
            // passed in.
            entry.Properties["member"].Remove(memberDistinguishedName);
        });
    }

    /// <summary>
    /// Shared by SearchAsync and SearchUsersWithMetadataAsync: builds the user filter honouring the
    /// disabled-user setting, runs the capped search and sorts by display name.
    /// </summary>
    private IReadOnlyList<AdUserResult> SearchUsers(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken,
        out bool limitReached)
    {
        var filter = AdSearchFilterBuilder.BuildUserFilter(searchText, settings.IncludeDisabledUsers);
        return Search(domain, filter, UserResultProperties, settings.SearchResultLimit, MapUser, cancellationToken, out limitReached)
            .OrderBy(user => user.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private IReadOnlyList<AdUserResult> LoadInitialUsers(
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken,
        out bool limitReached)
    {
        var filter = AdSearchFilterBuilder.BuildUserInitialLoadFilter(settings.IncludeDisabledUsers);
        return Search(domain, filter, UserResultProperties, settings.SearchResultLimit, MapUser, cancellationToken, out limitReached)
            .OrderBy(user => user.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Computer counterpart of SearchUsers, sorted by ComputerName and honouring the
    /// disabled-computer setting.
    /// </summary>
    private IReadOnlyList<AdComputerResult> SearchComputers(
        string searchText,
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken,
        out bool limitReached)
    {
        var filter = AdSearchFilterBuilder.BuildComputerFilter(searchText, settings.IncludeDisabledComputers);
        return Search(domain, filter, ComputerResultProperties, settings.SearchResultLimit, MapComputer, cancellationToken, out limitReached)
            .OrderBy(computer => computer.ComputerName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private IReadOnlyList<AdComputerResult> LoadInitialComputers(
        AppSettings settings,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken,
        out bool limitReached)
    {
        var filter = AdSearchFilterBuilder.BuildComputerInitialLoadFilter(settings.IncludeDisabledComputers);
        return Search(domain, filter, ComputerResultProperties, settings.SearchResultLimit, MapComputer, cancellationToken, out limitReached)
            .OrderBy(computer => computer.ComputerName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Generic capped search used by all list screens. It maps each result through the given mapper
    /// with includeDetails false and stops once the cap is reached. Only directory-access
    /// exceptions are logged and wrapped; OperationCanceledException from the token passes through
    /// unchanged.
    /// </summary>
    private IReadOnlyList<T> Search<T>(
        DomainConnectionInfo domain,
        string filter,
        IReadOnlyCollection<string> properties,
        int limit,
        Func<SearchResult, bool, T> mapper,
        CancellationToken cancellationToken,
        out bool limitReached)
    {
        try
        {
            limitReached = false;
            // Caps the request between 1 and 1000; for example a setting of 0 becomes 1 and 5000
            // becomes 1000.
            var sizeLimit = Math.Clamp(limit, 1, 1000);
            using var root = CreateRootEntry(domain);
            // One extra result is requested so an overflow can be detected. With a limit of 500,
            // SizeLimit is 501; if a 501st result arrives, the loop stops with 500 items and
            // limitReached set.
            using var searcher = CreateSearcher(root, filter, properties, sizeLimit + 1);
            using var results = searcher.FindAll();

            var mapped = new List<T>();
            foreach (SearchResult result in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (mapped.Count >= sizeLimit)
                {
                    limitReached = true;
                    break;
                }

                mapped.Add(mapper(result, false));
            }

            return mapped;
        }
        catch (Exception ex) when (IsDirectoryAccessException(ex))
        {
            _logger.Error("LDAP search failed.", ex);
            throw new AdOperationException(ToFriendlySearchMessage(ex), ex);
        }
    }

    /// <summary>
    /// Returns the first match only, with SizeLimit 1, or null when nothing matches. The returned
    /// SearchResult is still used after the searcher is disposed, for example by TryReadOwner
    /// through GetDirectoryEntry.
    /// </summary>
    private SearchResult? FindOne(DomainConnectionInfo domain, string filter, IReadOnlyCollection<string> properties)
    {
        try
        {
            using var root = CreateRootEntry(domain);
            using var searcher = CreateSearcher(root, filter, properties, 1);
            return searcher.FindOne();
        }
        catch (Exception ex) when (IsDirectoryAccessException(ex))
        {
            _logger.Error("LDAP detail lookup failed.", ex);
            throw new AdOperationException(ToFriendlySearchMessage(ex), ex);
        }
    }

    /// <summary>
    /// Counts matches by enumerating every result with unlimited size and paging, loading only
    /// distinguishedName to keep each result small.
    /// </summary>
    private int CountObjects(DomainConnectionInfo domain, string filter, CancellationToken cancellationToken)
    {
        try
        {
            using var root = CreateRootEntry(domain);
            using var searcher = CreateSearcher(root, filter, ["distinguishedName"], 0);
            using var results = searcher.FindAll();

            var count = 0;
            foreach (SearchResult result in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                count++;
            }

            return count;
        }
        catch (Exception ex) when (IsDirectoryAccessException(ex))
        {
            _logger.Error("LDAP domain stats query failed.", ex);
            throw new AdOperationException(ToFriendlySearchMessage(ex), ex);
        }
    }

    /// <summary>
    /// Shared by user and computer enable/disable: reads the current account control flags from the
    /// bound entry and flips only the disabled bit, leaving every other flag as it was.
    /// </summary>
    private Task SetAccountEnabledAsync(
        string action,
        string distinguishedName,
        bool enabled,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken)
    {
        return UpdateEntryAsync(action, distinguishedName, domain, cancellationToken, entry =>
        {
            var current = entry.Properties["userAccountControl"].Value;
            // A value that is neither an int nor parsable falls back to 512, the normal-account
            // flag value.
            var value = current switch
            {
                int number => number,
                _ when int.TryParse(current?.ToString(), out var parsed) => parsed,
                _ => 512
            };

            // Bit 2 is the account-disabled flag. Enabling 514 gives 514 & ~2 = 512; disabling 512
            // gives 512 | 2 = 514; repeating either call leaves the value unchanged.
            entry.Properties["userAccountControl"].Value = enabled
                ? value & ~2
                : value | 2;
        });
    }

    /// <summary>
    /// Common write path: checks connection and cancellation, logs the start with the current
    /// Windows user, binds the entry by DN, applies the change delegate and commits. Once binding
    /// starts, the token is no longer checked, so a started write runs to completion or failure.
    /// </summary>
    private Task UpdateEntryAsync(
        string action,
        string distinguishedName,
        DomainConnectionInfo domain,
        CancellationToken cancellationToken,
        Action<DirectoryEntry> update)
    {
        return Task.Run(() =>
        {
            EnsureConnected(domain);
            cancellationToken.ThrowIfCancellationRequested();
            LogActionStart(action, distinguishedName);

            try
            {
                using var entry = CreateEntryByDistinguishedName(domain, distinguishedName);
                update(entry);
                entry.CommitChanges();
                LogActionSuccess(action, distinguishedName);
            }
            catch (Exception ex) when (IsDirectoryAccessException(ex))
            {
                LogActionError(action, distinguishedName, ex);
                throw new AdOperationException(ToFriendlyWriteMessage(ex), ex);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Binds the domain root from the connection's LDAP path using Secure authentication, which
    /// signs in as the current Windows user when no credentials are given.
    /// </summary>
    private static DirectoryEntry CreateRootEntry(DomainConnectionInfo domain)
    {
        return new DirectoryEntry(domain.LdapRootPath)
        {
            AuthenticationType = AuthenticationTypes.Secure
        };
    }

    private static DirectoryEntry CreateEntryByDistinguishedName(DomainConnectionInfo domain, string distinguishedName)
    {
        return CreateEntryByDistinguishedName(domain, distinguishedName, domain.DomainController);
    }

    private static DirectoryEntry CreateEntryByDistinguishedName(
        DomainConnectionInfo domain,
        string distinguishedName,
        string? domainController)
    {
        var serverPrefix = string.IsNullOrWhiteSpace(domainController) ? string.Empty : domainController + "/";
        return new DirectoryEntry("LDAP://" + serverPrefix + EscapeAdPath(distinguishedName))
        {
            AuthenticationType = AuthenticationTypes.Secure
        };
    }

    /// <summary>
    /// Slashes separate path parts in an ADsPath, so a slash inside a name is escaped;
    /// "CN=A/B,OU=X" becomes "CN=A\/B,OU=X".
    /// </summary>
    private static string EscapeAdPath(string distinguishedName)
    {
        return distinguishedName.Replace("/", @"\/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Subtree search from the given root.
    /// </summary>
    private static DirectorySearcher CreateSearcher(
        DirectoryEntry root,
        string filter,
        IReadOnlyCollection<string> properties,
        int sizeLimit)
    {
        return CreateSearcher(root, filter, properties, sizeLimit, SearchScope.Subtree);
    }

    private static DirectorySearcher CreateSearcher(
        DirectoryEntry root,
        string filter,
        IReadOnlyCollection<string> properties,
        int sizeLimit,
        SearchScope searchScope)
    {
        // PageSize turns on paged results, so searches with SizeLimit 0 can return more objects
        // than one server page allows. Results are not cached, both timeouts are 30 seconds, and
        // referrals are chased to other servers.
        var searcher = new DirectorySearcher(root)
        {
            Filter = filter,
            PageSize = 1000,
            SizeLimit = sizeLimit,
            SearchScope = searchScope,
            CacheResults = false,
            ClientTimeout = TimeSpan.FromSeconds(30),
            ServerTimeLimit = TimeSpan.FromSeconds(30),
            ReferralChasing = ReferralChasingOption.All
        };

        // Only the listed attributes are requested, which keeps results small; an attribute
        // missing from the list reads as empty in the Get helpers.
        foreach (var property in properties)
        {
            searcher.PropertiesToLoad.Add(property);
        }

        return searcher;
    }

    /// <summary>
    /// Maps a user search result to the model. Every attribute goes through the Get helpers, so
    /// absent values become empty strings or nulls rather than exceptions. DisplayName falls back
    /// to name and then sAMAccountName. Direct groups are built from memberOf with names taken from
    /// each group DN, with no extra lookup.
    /// </summary>
    private static AdUserResult MapUser(SearchResult result, bool includeDetails)
    {
        var userAccountControl = GetInteger(result, "userAccountControl");
        var computedUac = GetInteger(result, "msDS-User-Account-Control-Computed");
        var lockoutTime = GetLargeInteger(result, "lockoutTime");
        var dn = GetString(result, "distinguishedName");
        var managerDn = GetString(result, "manager");

        var user = new AdUserResult
        {
            DisplayName = Coalesce(GetString(result, "displayName"), GetString(result, "name"), GetString(result, "sAMAccountName")),
            Username = GetString(result, "sAMAccountName"),
            UserPrincipalName = GetString(result, "userPrincipalName"),
            Email = GetString(result, "mail"),
            Title = GetString(result, "title"),
            Department = GetString(result, "department"),
            Company = GetString(result, "company"),
            Office = GetString(result, "physicalDeliveryOfficeName"),
            EmployeeId = GetString(result, "employeeID"),
            EmployeeNumber = GetString(result, "employeeNumber"),
            Phone = GetString(result, "telephoneNumber"),
            Mobile = GetString(result, "mobile"),
            Manager = FriendlyDn(managerDn),
            ManagerDistinguishedName = managerDn,
            Description = GetString(result, "description"),
            DistinguishedName = dn,
            ParentDistinguishedName = DistinguishedNameHelper.GetParentDistinguishedName(dn),
            ParentDisplayName = DistinguishedNameHelper.GetParentDisplayName(dn),
            ObjectGuid = GetGuid(result, "objectGuid"),
            Sid = GetSid(result, "objectSid")
        };

        // IsEnabled is null when the flags were not read, so the UI can show unknown rather than a
        // wrong state.
        user.IsEnabled = userAccountControl is null ? null : (userAccountControl.Value & 2) == 0;
        // The server-computed flag 0x10 is used when present because it reflects whether the
        // lockout is still in force. Without it, any positive lockoutTime counts as locked; when
        // both are absent the result is false.
        user.LockedOut = computedUac is null ? lockoutTime is > 0 : (computedUac.Value & 0x10) == 0x10;
        user.PasswordLastSet = AdTimestampHelper.FromFileTime(GetLargeInteger(result, "pwdLastSet"));
        user.LastLogonTimestamp = AdTimestampHelper.FromFileTime(GetLargeInteger(result, "lastLogonTimestamp"));
        user.AccountExpiration = AdTimestampHelper.FromFileTime(GetLargeInteger(result, "accountExpires"));
        // The photo is kept only for detail lookups so list rows do not hold image bytes.
        user.ThumbnailPhoto = includeDetails ? GetBytes(result, "thumbnailPhoto") : null;

        foreach (var groupDn in GetStrings(result, "memberOf"))
        {
            user.DirectGroups.Add(new AdGroupResult
            {
                Name = ExtractCommonName(groupDn),
                DistinguishedName = groupDn
            });
        }

        user.DirectGroups.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase));
        return user;
    }

    /// <summary>
    /// Maps a computer result. Name and display name use the same fallback chain, ending with
    /// sAMAccountName minus its trailing dollar sign, so "PC01$" gives "PC01".
    /// </summary>
    private static AdComputerResult MapComputer(SearchResult result, bool includeDetails)
    {
        var userAccountControl = GetInteger(result, "userAccountControl");
        var description = GetString(result, "description");
        var dn = GetString(result, "distinguishedName");
        var managedByDn = GetString(result, "managedBy");

        var computer = new AdComputerResult
        {
            ComputerName = Coalesce(GetString(result, "name"), GetString(result, "cn"), TrimComputerDollar(GetString(result, "sAMAccountName"))),
            DisplayName = Coalesce(GetString(result, "name"), GetString(result, "cn"), TrimComputerDollar(GetString(result, "sAMAccountName"))),
            DnsHostName = GetString(result, "dNSHostName"),
            OperatingSystem = GetString(result, "operatingSystem"),
            OperatingSystemVersion = GetString(result, "operatingSystemVersion"),
            Description = description,
            ManagedBy = FriendlyDn(managedByDn),
            ManagedByDistinguishedName = managedByDn,
            LastLogonTimestamp = AdTimestampHelper.FromFileTime(GetLargeInteger(result, "lastLogonTimestamp")),
            DistinguishedName = dn,
            ParentDistinguishedName = DistinguishedNameHelper.GetParentDistinguishedName(dn),
            ParentDisplayName = DistinguishedNameHelper.GetParentDisplayName(dn),
            ObjectGuid = GetGuid(result, "objectGuid"),
            Sid = GetSid(result, "objectSid")
        };

        computer.IsEnabled = userAccountControl is null ? null : (userAccountControl.Value & 2) == 0;
        // Derived from free-text description only, with no directory lookup; see
        // FindLikelyAssignedUser for the order of guesses.
        computer.LikelyAssignedUser = FindLikelyAssignedUser(description);

        foreach (var groupDn in GetStrings(result, "memberOf"))
        {
            computer.DirectGroups.Add(new AdGroupResult
            {
                Name = ExtractCommonName(groupDn),
                DistinguishedName = groupDn
            });
        }

        computer.DirectGroups.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase));
        return computer;
    }

    /// <summary>
    /// Maps a group result. GroupType defaults to 0 when absent. Direct groups come from memberOf
    /// for every call, while Members is built only for details, each entry labelled with a fixed
    /// class text because the member's real class is not looked up.
    /// </summary>
    private static AdGroupResult MapGroup(SearchResult result, bool includeDetails)
    {
        var dn = GetString(result, "distinguishedName");
        var managedByDn = GetString(result, "managedBy");

        var group = new AdGroupResult
        {
            Name = Coalesce(GetString(result, "name"), GetString(result, "cn"), ExtractCommonName(dn)),
            SamAccountName = GetString(result, "sAMAccountName"),
            Description = GetString(result, "description"),
            ManagedBy = FriendlyDn(managedByDn),
            ManagedByDistinguishedName = managedByDn,
            GroupType = GetInteger(result, "groupType") ?? 0,
            DistinguishedName = dn,
            ParentDistinguishedName = DistinguishedNameHelper.GetParentDistinguishedName(dn),
            ParentDisplayName = DistinguishedNameHelper.GetParentDisplayName(dn),
            ObjectGuid = GetGuid(result, "objectGuid"),
            Sid = GetSid(result, "objectSid")
        };

        foreach (var groupDn in GetStrings(result, "memberOf"))
        {
            group.DirectGroups.Add(new AdGroupResult
            {
                Name = ExtractCommonName(groupDn),
                DistinguishedName = groupDn
            });
        }

        if (includeDetails)
        {
            foreach (var memberDn in GetStrings(result, "member"))
            {
                group.Members.Add(new DirectoryMemberResult
                {
                    DisplayName = ExtractCommonName(memberDn),
                    ObjectClass = "Directory object",
                    DistinguishedName = memberDn
                });
            }
        }

        group.DirectGroups.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase));
        group.Members.Sort((left, right) => string.Compare(left.DisplayName, right.DisplayName, StringComparison.CurrentCultureIgnoreCase));
        return group;
    }

    /// <summary>
    /// Maps a GPO result. versionNumber and flags default to 0 when absent before being decoded by
    /// GpoHelper. Owner requires binding to the object, so it is read only for details;
    /// WmiFilterRaw is kept raw here and resolved later by ResolveGpoWmiFilter.
    /// </summary>
    private static AdGpoResult MapGpo(SearchResult result, bool includeDetails)
    {
        var version = GpoHelper.DecodeVersion(GetInteger(result, "versionNumber") ?? 0);
        var flags = GetInteger(result, "flags") ?? 0;
        var dn = GetString(result, "distinguishedName");
        return new AdGpoResult
        {
            DisplayName = Coalesce(GetString(result, "displayName"), GetString(result, "name"), GetString(result, "cn")),
            Name = Coalesce(GetString(result, "name"), GetString(result, "cn")),
            DistinguishedName = dn,
            ParentDistinguishedName = DistinguishedNameHelper.GetParentDistinguishedName(dn),
            ParentDisplayName = DistinguishedNameHelper.GetParentDisplayName(dn),
            ObjectGuid = GetGuid(result, "objectGuid"),
            FileSystemPath = GetString(result, "gPCFileSysPath"),
            Flags = flags,
            Status = GpoHelper.DecodeStatus(flags),
            UserVersion = version.UserVersion,
            ComputerVersion = version.ComputerVersion,
            WhenCreated = GetDateTime(result, "whenCreated"),
            WhenChanged = GetDateTime(result, "whenChanged"),
            Owner = includeDetails ? TryReadOwner(result) : string.Empty,
            WmiFilterRaw = GetString(result, "gPCWQLFilter")
        };
    }

    /// <summary>
    /// Name falls back from ou to name to the CN part of the DN.
    /// </summary>
    private static AdOuResult MapOu(SearchResult result, bool includeDetails)
    {
        return new AdOuResult
        {
            Name = Coalesce(GetString(result, "ou"), GetString(result, "name"), ExtractCommonName(GetString(result, "distinguishedName"))),
            Description = GetString(result, "description"),
            DistinguishedName = GetString(result, "distinguishedName")
        };
    }

    /// <summary>
    /// Shared mapper for tree nodes and container children. The kind is decided from objectClass
    /// and objectCategory by DirectoryObjectKindHelper, and each kind has its own display-name
    /// fallback chain, all ending in the leaf name taken from the DN so a node always has some
    /// label.
    /// </summary>
    private static DirectoryObjectInfo MapDirectoryObjectInfo(SearchResult result)
    {
        var dn = GetString(result, "distinguishedName");
        var objectClasses = GetStrings(result, "objectClass");
        var objectCategory = GetString(result, "objectCategory");
        var kind = DirectoryObjectKindHelper.FromObjectClasses(objectClasses, objectCategory);
        var displayName = kind switch
        {
            DirectoryObjectKind.Computer =>
                Coalesce(GetString(result, "name"), GetString(result, "dNSHostName"), TrimComputerDollar(GetString(result, "sAMAccountName")), DistinguishedNameHelper.GetLeafName(dn)),
            DirectoryObjectKind.User =>
                Coalesce(GetString(result, "displayName"), GetString(result, "name"), GetString(result, "sAMAccountName"), DistinguishedNameHelper.GetLeafName(dn)),
            DirectoryObjectKind.GroupPolicy =>
                Coalesce(GetString(result, "displayName"), GetString(result, "name"), GetString(result, "cn"), DistinguishedNameHelper.GetLeafName(dn)),
            DirectoryObjectKind.OrganizationalUnit =>
                Coalesce(GetString(result, "ou"), GetString(result, "name"), DistinguishedNameHelper.GetLeafName(dn)),
            _ => Coalesce(GetString(result, "name"), GetString(result, "cn"), GetString(result, "ou"), DistinguishedNameHelper.GetLeafName(dn))
        };

        return new DirectoryObjectInfo
        {
            DisplayName = displayName,
            ObjectKind = kind,
            DistinguishedName = dn,
            Description = GetString(result, "description"),
            ParentDistinguishedName = DistinguishedNameHelper.GetParentDistinguishedName(dn)
        };
    }

    /// <summary>
    /// Queries lastLogon on each known domain controller in turn, because that attribute is kept
    /// per server and not replicated. Each controller yields a probe with either a time or an error
    /// message, so one unreachable server does not stop the rest. The probes are then handed to
    /// LastLogonEvidenceHelper.SelectNewest.
    /// </summary>
    private LastLogonEvidence LoadUserLastLogonEvidence(string distinguishedName, DomainConnectionInfo domain, CancellationToken cancellationToken)
    {
        var probes = new List<LastLogonProbe>();

        foreach (var domainController in GetDomainControllers(domain))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var userEntry = CreateEntryByDistinguishedName(domain, distinguishedName, domainController);
                // Reading Properties on a bound entry loads the attribute from that specific
                // server; a large-integer value arrives as a COM object and is converted by
                // ReadLargeIntegerValue.
                var lastLogon = AdTimestampHelper.FromFileTime(ReadLargeIntegerValue(userEntry.Properties["lastLogon"].Value));
                probes.Add(new LastLogonProbe(domainController, lastLogon, null));
            }
            catch (Exception ex) when (IsDirectoryAccessException(ex))
            {
                _logger.Warning($"Could not read lastLogon from {domainController}: {ex.Message}");
                probes.Add(new LastLogonProbe(domainController, null, ex.Message));
            }
        }

        // With no controllers at all, a single failed probe is recorded so the result still
        // explains why no time is shown.
        if (probes.Count == 0)
        {
            probes.Add(new LastLogonProbe(domain.DomainController, null, "No domain controllers discovered."));
        }

        return LastLogonEvidenceHelper.SelectNewest(probes);
    }

    /// <summary>
    /// Same conversion as GetLargeInteger, but for a value read from a DirectoryEntry property
    /// instead of a SearchResult.
    /// </summary>
    private static long? ReadLargeIntegerValue(object? value)
    {
        if (value is null)
        {
            return null;
        }

        return value switch
        {
            long number => number,
            int number => number,
            _ when long.TryParse(value.ToString(), out var parsed) => parsed,
            _ => TryReadComLargeInteger(value)
        };
    }

    /// <summary>
    /// Collects controller names case-insensitively, starting with the configured one, then adds
    /// every controller discovered for the domain. Duplicates, such as the configured controller
    /// appearing again in discovery, are dropped by the set.
    /// </summary>
    private static IReadOnlyList<string> GetDomainControllers(DomainConnectionInfo domain)
    {
        var servers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(domain.DomainController))
        {
            servers.Add(domain.DomainController);
        }

        // Discovery failures of any kind are ignored, leaving only the configured controller or an
        // empty list.
        try
        {
            using var current = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domain.DomainName));
            foreach (System.DirectoryServices.ActiveDirectory.DomainController controller in current.DomainControllers)
            {
                if (!string.IsNullOrWhiteSpace(controller.Name))
                {
                    servers.Add(controller.Name);
                }
            }
        }
        catch
        {
            // Keep the selected DC as a fallback.
        }

        return servers.ToArray();
    }

    /// <summary>
    /// Sorts a child list in place, OUs before other containers and then by name, and recurses so
    /// the whole tree is ordered. The list is cleared and refilled because nodes are held in their
    /// owner's collection.
    /// </summary>
    private static void SortContainerNodes(IList<DirectoryContainerNode> nodes)
    {
        var sorted = nodes
            .OrderBy(node => node.ObjectKind == DirectoryObjectKind.OrganizationalUnit ? 0 : 1)
            .ThenBy(node => node.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();

        nodes.Clear();
        foreach (var node in sorted)
        {
            SortContainerNodes(node.Children);
            nodes.Add(node);
        }
    }

    /// <summary>
    /// Reads the first value of an attribute as text. Missing or empty attributes give an empty
    /// string, and binary values are returned as Base64 rather than failing.
    /// </summary>
    private static string GetString(SearchResult result, string propertyName)
    {
        if (!result.Properties.Contains(propertyName) || result.Properties[propertyName].Count == 0)
        {
            return string.Empty;
        }

        var value = result.Properties[propertyName][0];
        return value switch
        {
            null => string.Empty,
            byte[] bytes => Convert.ToBase64String(bytes),
            _ => value.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Reads all values of a multi-valued attribute as text, dropping null and blank entries; a
    /// missing attribute gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> GetStrings(SearchResult result, string propertyName)
    {
        if (!result.Properties.Contains(propertyName))
        {
            return [];
        }

        return result.Properties[propertyName]
            .Cast<object>()
            .Select(value => value?.ToString() ?? string.Empty)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToArray();
    }

    /// <summary>
    /// Returns the first value only if it is a byte array; any other type gives null.
    /// </summary>
    private static byte[]? GetBytes(SearchResult result, string propertyName)
    {
        if (!result.Properties.Contains(propertyName) || result.Properties[propertyName].Count == 0)
        {
            return null;
        }

        return result.Properties[propertyName][0] as byte[];
    }

    /// <summary>
    /// Accepts an int directly or parses the text form; anything else, including values outside the
    /// int range, gives null.
    /// </summary>
    private static int? GetInteger(SearchResult result, string propertyName)
    {
        if (!result.Properties.Contains(propertyName) || result.Properties[propertyName].Count == 0)
        {
            return null;
        }

        var value = result.Properties[propertyName][0];
        return value switch
        {
            int number => number,
            _ when int.TryParse(value?.ToString(), out var parsed) => parsed,
            _ => null
        };
    }

    /// <summary>
    /// Reads 64-bit time or counter attributes. The last branch handles values that arrive as a COM
    /// large-integer object with HighPart and LowPart properties.
    /// </summary>
    private static long? GetLargeInteger(SearchResult result, string propertyName)
    {
        if (!result.Properties.Contains(propertyName) || result.Properties[propertyName].Count == 0)
        {
            return null;
        }

        var value = result.Properties[propertyName][0];
        return value switch
        {
            long number => number,
            int number => number,
            _ when long.TryParse(value?.ToString(), out var parsed) => parsed,
            _ => TryReadComLargeInteger(value)
        };
    }

    /// <summary>
    /// Directory times are converted to local time; text values are parsed with the current culture
    /// first.
    /// </summary>
    private static DateTime? GetDateTime(SearchResult result, string propertyName)
    {
        if (!result.Properties.Contains(propertyName) || result.Properties[propertyName].Count == 0)
        {
            return null;
        }

        var value = result.Properties[propertyName][0];
        return value switch
        {
            DateTime date => date.ToLocalTime(),
            _ when DateTime.TryParse(value?.ToString(), out var parsed) => parsed.ToLocalTime(),
            _ => null
        };
    }

    /// <summary>
    /// Joins the two 32-bit halves read by reflection. LowPart is treated as unsigned so its sign
    /// bit is not carried into the result: HighPart 1 and LowPart -1 give 4294967296 + 4294967295 =
    /// 8589934591. Any failure or unexpected type gives null.
    /// </summary>
    private static long? TryReadComLargeInteger(object? value)
    {
        try
        {
            if (value is null)
            {
                return null;
            }

            var type = value.GetType();
            var high = type.InvokeMember("HighPart", System.Reflection.BindingFlags.GetProperty, null, value, null);
            var low = type.InvokeMember("LowPart", System.Reflection.BindingFlags.GetProperty, null, value, null);

            return high is int highInt && low is int lowInt
                ? ((long)highInt << 32) + (uint)lowInt
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a Guid from the raw objectGuid bytes; null when the attribute was not returned.
    /// </summary>
    private static Guid? GetGuid(SearchResult result, string propertyName)
    {
        var bytes = GetBytes(result, propertyName);
        return bytes is null ? null : new Guid(bytes);
    }

    /// <summary>
    /// Converts binary objectSid to its string form; unreadable bytes give an empty string rather
    /// than an exception.
    /// </summary>
    private static string GetSid(SearchResult result, string propertyName)
    {
        var bytes = GetBytes(result, propertyName);
        if (bytes is null)
        {
            return string.Empty;
        }

        try
        {
            return new SecurityIdentifier(bytes, 0).Value;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Binds to the object behind the search result and reads the owner from its security
    /// descriptor as an account name; any failure, including an unmapped SID, gives "Unavailable".
    /// </summary>
    private static string TryReadOwner(SearchResult result)
    {
        try
        {
            using var entry = result.GetDirectoryEntry();
            var owner = entry.ObjectSecurity.GetOwner(typeof(NTAccount));
            return owner?.Value ?? "Unavailable";
        }
        catch
        {
            return "Unavailable";
        }
    }

    /// <summary>
    /// Finds where a GPO is linked by scanning every domain and OU object with no size limit and
    /// checking each gPLink value through GpoLinkHelper. Directory failures are logged as warnings
    /// and give an empty list, so GPO details still load without links.
    /// </summary>
    private IReadOnlyList<GpoLinkedLocationResult> FindGpoLinks(DomainConnectionInfo domain, string gpoDistinguishedName, CancellationToken cancellationToken)
    {
        try
        {
            using var root = CreateRootEntry(domain);
            using var searcher = CreateSearcher(
                root,
                "(|(objectClass=domainDNS)(objectClass=organizationalUnit))",
                LinkProperties,
                0);
            using var results = searcher.FindAll();

            var links = new List<GpoLinkedLocationResult>();
            foreach (SearchResult result in results)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var gpLink = GetString(result, "gPLink");
                if (!GpoLinkHelper.ContainsGpo(gpLink, gpoDistinguishedName))
                {
                    continue;
                }

                var locationDn = GetString(result, "distinguishedName");
                var kind = DirectoryObjectKindHelper.FromObjectClasses(GetStrings(result, "objectClass"), string.Empty);
                // Domain links show the domain name; OU links use the ou, then name, then
                // leaf-name fallback.
                links.Add(new GpoLinkedLocationResult
                {
                    DisplayName = kind == DirectoryObjectKind.Domain
                        ? domain.DomainName
                        : Coalesce(GetString(result, "ou"), GetString(result, "name"), DistinguishedNameHelper.GetLeafName(locationDn)),
                    LocationType = kind == DirectoryObjectKind.Domain ? "Domain" : "OU",
                    DistinguishedName = locationDn
                });
            }

            return links
                .OrderBy(value => value.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
        catch (Exception ex) when (IsDirectoryAccessException(ex))
        {
            _logger.Warning($"Could not discover GPO links for {gpoDistinguishedName}: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Fills the WMI filter fields of a GPO in place. The raw gPCWQLFilter value is parsed first;
    /// when it holds no filter ID, only WmiFilterId is set and nothing is looked up. Every failure
    /// path leaves WmiFilterName set to the braced ID so the view still shows which filter is
    /// linked; a cancellation is not caught.
    /// </summary>
    private void ResolveGpoWmiFilter(DomainConnectionInfo domain, AdGpoResult gpo, CancellationToken cancellationToken)
    {
        var link = GpoWmiFilterHelper.ParseLink(gpo.WmiFilterRaw);
        gpo.WmiFilterId = link.FilterId;
        if (string.IsNullOrWhiteSpace(link.FilterId))
        {
            return;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Both ID forms are escaped because the braces and any special characters would
            // otherwise change the filter.
            var idWithoutBraces = LdapFilterHelper.EscapeFilterValue(link.FilterId);
            var idWithBraces = LdapFilterHelper.EscapeFilterValue(link.FilterIdWithBraces);
            // Matches the filter object on msWMI-ID with or without braces, or on its name or cn
            // with braces, so either stored form is found.
            var filter = $"(&(objectClass=msWMI-Som)(|(msWMI-ID={idWithoutBraces})(msWMI-ID={idWithBraces})(name={idWithBraces})(cn={idWithBraces})))";
            var result = FindOne(domain, filter, WmiFilterProperties);
            if (result is null)
            {
                gpo.WmiFilterName = link.FilterIdWithBraces;
                return;
            }

            // msWMI-Name is preferred for display, and msWMI-Parm1 is preferred for the
            // description; the queries come from msWMI-Parm2 as stored text.
            gpo.WmiFilterName = Coalesce(GetString(result, "msWMI-Name"), GetString(result, "displayName"), GetString(result, "name"), link.FilterIdWithBraces);
            gpo.WmiFilterDescription = Coalesce(GetString(result, "msWMI-Parm1"), GetString(result, "description"));
            gpo.WmiFilterQueries = GetString(result, "msWMI-Parm2");
        }
        catch (Exception ex) when (IsDirectoryAccessException(ex))
        {
            _logger.Warning($"Could not resolve WMI filter for GPO {gpo.DistinguishedName}: {ex.Message}");
            gpo.WmiFilterName = link.FilterIdWithBraces;
        }
        catch (AdOperationException ex)
        {
            _logger.Warning($"Could not resolve WMI filter for GPO {gpo.DistinguishedName}: {ex.FriendlyMessage}");
            gpo.WmiFilterName = link.FilterIdWithBraces;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warning($"Could not resolve WMI filter for GPO {gpo.DistinguishedName}: {ex.Message}");
            gpo.WmiFilterName = link.FilterIdWithBraces;
        }
    }

    /// <summary>
    /// Reads the GPO's ACL and lists the principals GpoSecurityFilteringHelper selects, one per
    /// line. Any failure returns a fixed message instead of throwing, so GPO details still load.
    /// </summary>
    private string ReadGpoSecurityFiltering(SearchResult result, string gpoDistinguishedName)
    {
        try
        {
            using var entry = result.GetDirectoryEntry();
            var principals = GpoSecurityFilteringHelper.ExtractSecurityFilteringPrincipals(entry.ObjectSecurity);
            return principals.Count == 0 ? string.Empty : string.Join(Environment.NewLine, principals);
        }
        catch (Exception ex) when (IsDirectoryAccessException(ex))
        {
            _logger.Warning($"Security filtering could not be read for GPO {gpoDistinguishedName}: {ex.Message}");
            return "Security filtering could not be read.";
        }
        catch (Exception ex)
        {
            _logger.Warning($"Security filtering could not be read for GPO {gpoDistinguishedName}: {ex.Message}");
            return "Security filtering could not be read.";
        }
    }

    /// <summary>
    /// Called before any LDAP work in every public method, so a missing connection gives one clear
    /// message rather than a COM error.
    /// </summary>
    private static void EnsureConnected(DomainConnectionInfo domain)
    {
        if (!domain.IsConnected || string.IsNullOrWhiteSpace(domain.LdapRootPath))
        {
            throw new AdOperationException("Not connected to Active Directory. Run the app from a domain-joined machine or a machine that can reach the domain.", null);
        }
    }

    /// <summary>
    /// DirectoryServicesCOMException derives from COMException, so it must be matched before
    /// COMException or its more specific message would never be used.
    /// </summary>
    private static string ToFriendlySearchMessage(Exception exception)
    {
        return exception switch
        {
            UnauthorizedAccessException => "Permission denied. The current Windows user may not have rights to read that object or attribute.",
            System.DirectoryServices.DirectoryServicesCOMException => "Active Directory returned an LDAP error. Check connectivity, permissions, and the selected domain controller.",
            COMException => "Active Directory could not be reached. Check network connectivity, DNS, or the selected domain controller.",
            _ => "The Active Directory query failed. Technical details were written to the log file."
        };
    }

    /// <summary>
    /// Same mapping as the search messages, worded for changes that were rejected; the same order
    /// rule applies.
    /// </summary>
    private static string ToFriendlyWriteMessage(Exception exception)
    {
        return exception switch
        {
            UnauthorizedAccessException => "Permission denied. The current Windows user may not have rights to change this object.",
            System.DirectoryServices.DirectoryServicesCOMException => "Active Directory rejected the change. Check permissions, object state, and domain policy requirements.",
            COMException => "Active Directory could not complete the change. Check network connectivity, DNS, and the selected domain controller.",
            _ => "The Active Directory change failed. Technical details were written to the log file."
        };
    }

    /// <summary>
    /// Each write logs start, success or failure with the target DN and the signed-in Windows user,
    /// giving an audit trail of helpdesk actions.
    /// </summary>
    private void LogActionStart(string action, string distinguishedName)
    {
        _logger.Info($"AD action started: {action}; Target={distinguishedName}; User={WindowsIdentity.GetCurrent().Name}");
    }

    private void LogActionSuccess(string action, string distinguishedName)
    {
        _logger.Info($"AD action completed: {action}; Target={distinguishedName}; User={WindowsIdentity.GetCurrent().Name}");
    }

    private void LogActionError(string action, string distinguishedName, Exception exception)
    {
        _logger.Error($"AD action failed: {action}; Target={distinguishedName}; User={WindowsIdentity.GetCurrent().Name}", exception);
    }

    /// <summary>
    /// Decides which exceptions the catch blocks log and wrap. Anything else, including
    /// OperationCanceledException, passes through unwrapped.
    /// </summary>
    private static bool IsDirectoryAccessException(Exception exception)
    {
        return exception is System.DirectoryServices.DirectoryServicesCOMException
            or COMException
            or UnauthorizedAccessException
            or InvalidOperationException;
    }

    /// <summary>
    /// Returns the first value that is not null or blank; if all are blank the result is an empty
    /// string.
    /// </summary>
    private static string Coalesce(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    private static string TrimComputerDollar(string value)
    {
        return value.EndsWith('$') ? value[..^1] : value;
    }

    /// <summary>
    /// Formats a DN for display as "Name - DN"; a blank DN gives an empty string.
    /// </summary>
    private static string FriendlyDn(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        return ExtractCommonName(distinguishedName) + " - " + distinguishedName;
    }

    /// <summary>
    /// Takes the first CN part of a DN and unescapes commas, plus signs and backslashes. For
    /// "CN=Help\, Desk,OU=Groups" the result is "Help, Desk". A DN with no CN part, such as an OU
    /// path, is returned whole.
    /// </summary>
    private static string ExtractCommonName(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        var match = CommonNamePattern().Match(distinguishedName);
        if (!match.Success)
        {
            return distinguishedName;
        }

        return match.Groups["name"].Value
            .Replace(@"\,", ",", StringComparison.Ordinal)
            .Replace(@"\+", "+", StringComparison.Ordinal)
            .Replace(@"\\", @"\", StringComparison.Ordinal);
    }

    private static string FindLikelyAssignedUser(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return string.Empty;
        }

        var labelled = AssignedUserLabelPattern().Match(description);
        if (labelled.Success)
        {
            return labelled.Groups["user"].Value.Trim();
        }

        var domainUser = DomainUserPattern().Match(description);
        if (domainUser.Success)
        {
            return domainUser.Groups["user"].Value.Trim();
        }

        var email = EmailPattern().Match(description);
        if (email.Success)
        {
            return email.Groups["user"].Value.Trim();
        }

        // Each token is lowercased before comparing, so "Laptop" and "LAPTOP" are both skipped.
        var candidates = UsernameTokenPattern()
            .Matches(description)
            .Select(match => match.Value)
            .Where(value => !CommonDescriptionWords().Contains(value.ToLowerInvariant()));

        return candidates.FirstOrDefault() ?? string.Empty;
    }

    /// <summary>
    /// Captures the value of a CN part at the start of the DN or after a comma, allowing escaped
    /// characters such as "\," inside it. The match is case-sensitive.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?:^|,)CN=(?<name>(?:\\\\.|[^,])+)")]
    private static partial System.Text.RegularExpressions.Regex CommonNamePattern();

    /// <summary>
    /// Case-insensitive label such as user, username, assigned, assigned to or owner, followed by
    /// ":", "=" or "-"; the captured value may include dots, hyphens, backslashes and @.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?i)\\b(?:user|username|assigned(?:\\s+to)?|owner)\\s*[:=\\-]\\s*(?<user>[A-Za-z0-9._\\-\\\\@]+)")]
    private static partial System.Text.RegularExpressions.Regex AssignedUserLabelPattern();

    [System.Text.RegularExpressions.GeneratedRegex("(?<domain>[A-Za-z0-9._-]+)\\\\(?<user>[A-Za-z0-9._-]{2,64})")]
    private static partial System.Text.RegularExpressions.Regex DomainUserPattern();

    /// <summary>
    /// Captures the local part of an email-like token, 2 to 64 characters, before an @ and a dotted
    /// domain.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?<user>[A-Za-z0-9._-]{2,64})@[A-Za-z0-9._-]+\\.[A-Za-z]{2,}")]
    private static partial System.Text.RegularExpressions.Regex EmailPattern();

    /// <summary>
    /// Fallback token: a letter followed by 2 to 31 letters, digits, dots, underscores or hyphens,
    /// giving 3 to 32 characters in total.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\b[A-Za-z][A-Za-z0-9._-]{2,31}\\b")]
    private static partial System.Text.RegularExpressions.Regex UsernameTokenPattern();

    /// <summary>
    /// Lowercase words that describe the machine rather than a person, skipped by the token
    /// fallback in FindLikelyAssignedUser.
    /// </summary>
    private static HashSet<string> CommonDescriptionWords()
    {
        return
        [
            "assigned",
            "computer",
            "desktop",
            "laptop",
            "office",
            "shared",
            "spare",
            "temp",
            "temporary",
            "user",
            "windows",
            "workstation"
        ];
    }
}
