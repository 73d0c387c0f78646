/*
 * The directory rules the tabs and details windows rest on: LDAP filters and escaping, timestamps,
 * distinguished names, object kinds, GPO decoding, lastLogon evidence, dashboard metrics, the
 * temporary password and the models' computed texts.
 */
using ADHelpdeskExplorer.Helpers;
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Tests;

/// <summary>
/// Pins the string-level behaviour of the directory helpers and model texts with literal inputs and
/// exact expected outputs.
/// </summary>
public sealed class DirectoryRuleTests
{
    /// <summary>
    /// The exact clause the builders use to drop disabled accounts. Tests check for its presence or
    /// absence as one fixed string.
    /// </summary>
    private const string NotDisabled = "(!(userAccountControl:1.2.840.113556.1.4.803:=2))";

    [Fact]
    public void Filters_escape_typed_text_and_leave_out_disabled_accounts_unless_included()
    {
        // Each special character becomes a backslash and two lower-case hex digits: * to \2a, ( to
        // \28, ) to \29, \ to \5c, NUL to \00. Letters pass through unchanged.
        Assert.Equal(@"a\2ab\28c\29\5cd\00", LdapFilterHelper.EscapeFilterValue("a*b(c)\\d\0"));
        // Only the value is escaped; the attribute name and the equals sign are kept as given.
        Assert.Equal(@"(distinguishedName=CN=x\28y\29)", LdapFilterHelper.BuildEqualityFilter("distinguishedName", "CN=x(y)"));

        // " j*o " is trimmed and escaped to j\2ao, then wrapped in * on both sides for substring
        // matching. The disabled clause comes before the OR of attributes.
        var users = AdSearchFilterBuilder.BuildUserFilter(" j*o ", includeDisabled: false);
        Assert.StartsWith("(&(objectCategory=person)(objectClass=user)" + NotDisabled + "(|", users);
        Assert.Contains(@"(sAMAccountName=*j\2ao*)", users);
        Assert.Contains(@"(mail=*j\2ao*)", users);
        Assert.DoesNotContain(NotDisabled, AdSearchFilterBuilder.BuildUserFilter("jo", includeDisabled: true));
        Assert.Equal("(&(objectCategory=person)(objectClass=user)" + NotDisabled + ")", AdSearchFilterBuilder.BuildUserInitialLoadFilter(false));
        // With disabled accounts included, the computer initial filter keeps only the category
        // inside the AND.
        Assert.Equal("(&(objectCategory=computer))", AdSearchFilterBuilder.BuildComputerInitialLoadFilter(true));
        Assert.Contains(NotDisabled, AdSearchFilterBuilder.BuildComputerFilter("pc", includeDisabled: false));
        Assert.Contains("(dNSHostName=*pc*)", AdSearchFilterBuilder.BuildComputerFilter("pc", includeDisabled: true));
        // The group, GPO and OU builders take no includeDisabled argument.
        Assert.StartsWith("(&(objectCategory=group)(|", AdSearchFilterBuilder.BuildGroupFilter("help"));
        Assert.Equal("(&(objectCategory=group))", AdSearchFilterBuilder.BuildGroupInitialLoadFilter());
        Assert.Contains(@"(displayName=*\28Default\29*)", AdSearchFilterBuilder.BuildGpoFilter("(Default)"));
        Assert.Equal("(&(objectClass=groupPolicyContainer))", AdSearchFilterBuilder.BuildGpoInitialLoadFilter());
        Assert.StartsWith("(&(objectClass=organizationalUnit)(|(ou=*Staff*)", AdSearchFilterBuilder.BuildOuFilter("Staff"));
    }

    [Fact]
    public void File_times_read_missing_zero_and_never_as_no_date()
    {
        var time = new DateTime(2026, 1, 2, 3, 4, 0, DateTimeKind.Local);

        // Null, 0 and long.MaxValue all read as no date.
        Assert.Null(AdTimestampHelper.FromFileTime(null));
        Assert.Null(AdTimestampHelper.FromFileTime(0));
        Assert.Null(AdTimestampHelper.FromFileTime(long.MaxValue));
        // A real local time survives the round trip through a file time.
        Assert.Equal(time, AdTimestampHelper.FromFileTime(time.ToFileTime()));
        // Formats as year-month-day and 24-hour hours and minutes, without seconds. Null formats
        // as an empty string.
        Assert.Equal("2026-01-02 03:04", AdTimestampHelper.Format(time));
        Assert.Equal(string.Empty, AdTimestampHelper.Format(null));
    }

    [Fact]
    public void Distinguished_names_split_at_unescaped_commas_only()
    {
        // The \, is an escaped comma inside the CN value, so the first real separator comes after
        // "Ann".
        const string dn = @"CN=Smith\, Ann,OU=Staff,DC=corp,DC=example";

        Assert.Equal("OU=Staff,DC=corp,DC=example", DistinguishedNameHelper.GetParentDistinguishedName(dn));
        Assert.Equal("Staff", DistinguishedNameHelper.GetParentDisplayName(dn));
        Assert.Equal("Smith, Ann", DistinguishedNameHelper.GetLeafName(dn));
        // The verbatim CN=Back\\ ends with an escaped backslash, so the comma after it is a real
        // separator. The leaf therefore unescapes to Back\.
        Assert.Equal(@"Back\", DistinguishedNameHelper.GetLeafName(@"CN=Back\\,DC=corp"));
        Assert.Equal("DC=corp", DistinguishedNameHelper.GetParentDistinguishedName(@"CN=Back\\,DC=corp"));
        // A one-component name has no parent and gives an empty string.
        Assert.Equal(string.Empty, DistinguishedNameHelper.GetParentDistinguishedName("DC=example"));
        Assert.Equal(string.Empty, DistinguishedNameHelper.GetLeafName(""));
        // A move keeps the leaf component, escapes included, and appends the new parent.
        Assert.Equal(@"CN=Smith\, Ann,OU=Leavers,DC=corp,DC=example", DistinguishedNameHelper.GetMovedDistinguishedName(dn, "OU=Leavers,DC=corp,DC=example"));
    }

    [Fact]
    public void Object_kinds_come_from_classes_and_category_with_computer_before_user()
    {
        DirectoryObjectKind Kind(string category, params string[] classes) => DirectoryObjectKindHelper.FromObjectClasses(classes, category);

        // A computer object also lists person and user, so the computer class has to win, or this
        // object would read as User.
        Assert.Equal(DirectoryObjectKind.Computer, Kind("", "top", "person", "user", "computer"));
        // With no classes at all, the category DN alone decides the kind.
        Assert.Equal(DirectoryObjectKind.Computer, Kind("CN=Computer,CN=Schema,CN=Configuration,DC=corp"));
        // Class names match regardless of case, as "User" shows.
        Assert.Equal(DirectoryObjectKind.User, Kind("CN=Person,CN=Schema", "top", "person", "User"));
        Assert.Equal(DirectoryObjectKind.Group, Kind("", "top", "group"));
        Assert.Equal(DirectoryObjectKind.GroupPolicy, Kind("", "top", "container", "groupPolicyContainer"));
        Assert.Equal(DirectoryObjectKind.OrganizationalUnit, Kind("", "top", "organizationalUnit"));
        Assert.Equal(DirectoryObjectKind.Domain, Kind("", "top", "domain", "domainDNS"));
        Assert.Equal(DirectoryObjectKind.Container, Kind("", "top", "container"));
        Assert.Equal(DirectoryObjectKind.Unknown, Kind("", "top", "contact"));
    }

    [Fact]
    public void Gpo_versions_status_links_and_wmi_filters_decode()
    {
        const string gpoDn = "CN={31B2F340-016D-11D2-945F-00C04FB984F9},CN=Policies,CN=System,DC=corp,DC=example";
        // The GPO's GUID appears in lower case in the second link, so matching ignores case. Each
        // link also carries a ;number suffix.
        const string gpLink = "[LDAP://cn={6AC1786C-016F-11D2-945F-00C04fB984F9},cn=policies,cn=system,DC=corp,DC=example;0][LDAP://cn={31b2f340-016d-11d2-945f-00c04fb984f9},cn=policies,cn=system,DC=corp,DC=example;2]";

        // The value splits into its upper and lower 16 bits: 0x00030005 gives 3 and 5.
        Assert.Equal(new GpoVersion(3, 5), GpoHelper.DecodeVersion(0x00030005));
        // Flags 0 to 3 have names. Anything else reads as Unknown with the number shown.
        Assert.Equal(["Enabled", "User settings disabled", "Computer settings disabled", "All settings disabled", "Unknown (flags 4)"], new[] { 0, 1, 2, 3, 4 }.Select(GpoHelper.DecodeStatus));
        Assert.True(GpoLinkHelper.ContainsGpo(gpLink, gpoDn));
        // Changing one GUID digit in an otherwise identical DN is enough to miss.
        Assert.False(GpoLinkHelper.ContainsGpo(gpLink, gpoDn.Replace("31B2F340", "41B2F340")));
        Assert.False(GpoLinkHelper.ContainsGpo("", gpoDn));

        // Takes the GUID from the bracketed link's middle part. The id comes back both without and
        // with braces, whether or not the input had braces.
        var braced = GpoWmiFilterHelper.ParseLink("[corp.example;{A1B2C3D4-0000-1111-2222-333344445555};0]");
        Assert.Equal(("A1B2C3D4-0000-1111-2222-333344445555", "{A1B2C3D4-0000-1111-2222-333344445555}"), (braced.FilterId, braced.FilterIdWithBraces));
        Assert.Equal("A1B2C3D4-0000-1111-2222-333344445555", GpoWmiFilterHelper.ParseLink("[corp.example;A1B2C3D4-0000-1111-2222-333344445555;0]").FilterId);
        Assert.Equal(string.Empty, GpoWmiFilterHelper.ParseLink("").FilterId);
    }

    [Fact]
    public void Last_logon_evidence_takes_the_newest_time_and_notes_failed_controllers()
    {
        var older = new DateTime(2026, 1, 1, 8, 0, 0);
        var newer = new DateTime(2026, 2, 1, 8, 0, 0);

        // Each record holds a controller, a time or null, and an error or null. DC3 has the newest
        // time and wins. DC2's error loses its trailing period inside the parentheses of the note.
        var evidence = LastLogonEvidenceHelper.SelectNewest([new("DC1", older, null), new("DC2", null, "The server is not operational."), new("DC3", newer, null)]);
        Assert.Equal(newer, evidence.LastLogon);
        Assert.Equal("DC3", evidence.DomainController);
        Assert.Equal("Checked 3 domain controller(s); 1 failed: DC2 (The server is not operational).", evidence.Note);

        // A controller with neither a time nor an error counts as checked. With nothing found, the
        // controller is empty and the note has no failure part.
        var none = LastLogonEvidenceHelper.SelectNewest([new("DC1", null, null)]);
        Assert.Null(none.LastLogon);
        Assert.Equal(string.Empty, none.DomainController);
        Assert.Equal("Checked 1 domain controller(s).", none.Note);
    }

    [Fact]
    public void Dashboard_metrics_count_the_results_and_cope_with_none()
    {
        static string Values(IReadOnlyList<DashboardMetric> metrics) => string.Join(",", metrics.Select(metric => metric.Label + "=" + metric.Value));

        Assert.Equal("Shown=0,Enabled=0,Disabled=0", Values(DashboardMetricHelper.ForUsers([])));
        // A user with IsEnabled null counts toward Shown but toward neither Enabled nor Disabled,
        // giving 3, 1 and 1.
        Assert.Equal("Shown=3,Enabled=1,Disabled=1", Values(DashboardMetricHelper.ForUsers([new() { IsEnabled = true }, new() { IsEnabled = false }, new()])));
        // The Servers metric appears only for computers. "Windows Server 2022" counts as a server
        // and "Windows 11" does not.
        Assert.Equal("Shown=2,Enabled=2,Disabled=0,Servers=1", Values(DashboardMetricHelper.ForComputers([new() { IsEnabled = true, OperatingSystem = "Windows Server 2022" }, new() { IsEnabled = true, OperatingSystem = "Windows 11" }])));
        Assert.Equal("Shown=2,Security=1,Distribution=1", Values(DashboardMetricHelper.ForGroups([new() { GroupType = unchecked((int)0x80000002) }, new() { GroupType = 8 }])));
        // Flags 1 and 2 both count as partly disabled, and 3 as all disabled.
        Assert.Equal("Shown=4,Enabled=1,Partly disabled=2,All disabled=1", Values(DashboardMetricHelper.ForGpos([new() { Flags = 0 }, new() { Flags = 1 }, new() { Flags = 2 }, new() { Flags = 3 }])));
    }

    [Fact]
    public void Temporary_passwords_are_random_and_mix_every_character_class()
    {
        var first = PasswordGenerator.GenerateTemporaryPassword(18);
        var second = PasswordGenerator.GenerateTemporaryPassword(18);

        Assert.Equal(18, first.Length);
        // Two calls giving the same 18 characters would mean the output is not random.
        Assert.NotEqual(first, second);
        Assert.Contains(first, char.IsUpper);
        Assert.Contains(first, char.IsLower);
        Assert.Contains(first, char.IsDigit);
        // Any character that is neither a letter nor a digit counts as the symbol class.
        Assert.Contains(first, character => !char.IsLetterOrDigit(character));
    }

    [Fact]
    public void Model_texts_decode_their_values()
    {
        // IsEnabled is nullable, and null reads as Unknown.
        Assert.Equal(["Enabled", "Disabled", "Unknown"], new bool?[] { true, false, null }.Select(value => new AdUserResult { IsEnabled = value }.EnabledText));
        Assert.Equal("Unknown", new AdComputerResult().EnabledText);
        Assert.Equal(("Locked out", "Not locked"), (new AdUserResult { LockedOut = true }.LockedOutText, new AdUserResult().LockedOutText));
        Assert.Equal(string.Empty, new AdUserResult().ObjectGuidText);

        AdGroupResult Group(uint groupType) => new() { GroupType = unchecked((int)groupType) };
        // Scope comes from the low bits: 2 is Global, 4 Domain local and 8 Universal, while
        // 0x80000005 reads Built-in. 0 reads Unknown.
        Assert.Equal(("Security", "Global"), (Group(0x80000002).Category, Group(0x80000002).Scope));
        Assert.Equal(("Security", "Built-in"), (Group(0x80000005).Category, Group(0x80000005).Scope));
        Assert.Equal(("Distribution", "Domain local"), (Group(0x4).Category, Group(0x4).Scope));
        Assert.Equal(("Distribution", "Universal"), (Group(0x8).Category, Group(0x8).Scope));
        Assert.Equal("Unknown", Group(0).Scope);
        Assert.Equal("Helpdesk", new AdGroupResult { Name = "Helpdesk" }.DisplayName);

        Assert.Equal("User 3, Computer 5", new AdGpoResult { UserVersion = 3, ComputerVersion = 5 }.VersionText);
        // Each kind has its own label, and Unknown shows as "Other".
        Assert.Equal(["User", "Computer", "Group", "Group Policy", "Organizational unit", "Container", "Domain", "Other"],
            new[] { DirectoryObjectKind.User, DirectoryObjectKind.Computer, DirectoryObjectKind.Group, DirectoryObjectKind.GroupPolicy, DirectoryObjectKind.OrganizationalUnit, DirectoryObjectKind.Container, DirectoryObjectKind.Domain, DirectoryObjectKind.Unknown }
                .Select(kind => new DirectoryObjectInfo { ObjectKind = kind }.ObjectTypeText));
        // LimitReached is true when either the user limit or the computer limit was reached.
        Assert.Equal([false, true, true], new[] { new SearchResponse(), new SearchResponse { UserLimitReached = true }, new SearchResponse { ComputerLimitReached = true } }.Select(response => response.LimitReached));
    }
}
