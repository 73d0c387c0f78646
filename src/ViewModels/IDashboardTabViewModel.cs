/*
 * The contract each dashboard tab implements: an awaited load and a synchronous auto-load reset.
 */
using System.Threading.Tasks;

namespace ADHelpdeskExplorer.ViewModels;

public interface IDashboardTabViewModel
{
    Task EnsureLoadedAsync();
    void ResetAutoLoadState();
}
