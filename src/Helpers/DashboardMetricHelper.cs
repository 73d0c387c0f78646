/*
 * Counts over the rows a dashboard tab currently shows, turned into metric tiles. Each method is
 * safe with no rows, as the tab's base constructor calls it before any search.
 */
using ADHelpdeskExplorer.Models;

namespace ADHelpdeskExplorer.Helpers;

public static class DashboardMetricHelper
{
    public static IReadOnlyList<DashboardMetric> ForUsers(IEnumerable<AdUserResult> users)
    {
        var rows = users.ToList();
        return
        [
            Metric("Shown", rows.Count),
            Metric("Enabled", rows.Count(user => user.IsEnabled == true)),
            Metric("Disabled", rows.Count(user => user.IsEnabled == false))
        ];
    }

    public static IReadOnlyList<DashboardMetric> ForComputers(IEnumerable<AdComputerResult> computers)
    {
        var rows = computers.ToList();
        return
        [
            Metric("Shown", rows.Count),
            Metric("Enabled", rows.Count(computer => computer.IsEnabled == true)),
            Metric("Disabled", rows.Count(computer => computer.IsEnabled == false)),
            Metric("Servers", rows.Count(computer => computer.OperatingSystem.Contains("Server", StringComparison.OrdinalIgnoreCase)))
        ];
    }

    public static IReadOnlyList<DashboardMetric> ForGroups(IEnumerable<AdGroupResult> groups)
    {
        var rows = groups.ToList();
        return
        [
            Metric("Shown", rows.Count),
            Metric("Security", rows.Count(group => group.Category == "Security")),
            Metric("Distribution", rows.Count(group => group.Category == "Distribution"))
        ];
    }

    /// <summary>
    /// Flags 0 is enabled, 1 or 2 turns off one half of the settings and 3 turns off both.
    /// </summary>
    public static IReadOnlyList<DashboardMetric> ForGpos(IEnumerable<AdGpoResult> gpos)
    {
        var rows = gpos.ToList();
        return
        [
            Metric("Shown", rows.Count),
            Metric("Enabled", rows.Count(gpo => gpo.Flags == 0)),
            Metric("Partly disabled", rows.Count(gpo => gpo.Flags is 1 or 2)),
            Metric("All disabled", rows.Count(gpo => gpo.Flags == 3))
        ];
    }

    private static DashboardMetric Metric(string label, int count)
    {
        return new DashboardMetric { Label = label, Value = count.ToString() };
    }
}
