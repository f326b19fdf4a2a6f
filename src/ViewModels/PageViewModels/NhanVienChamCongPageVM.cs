/*
 * Shows a paged list of active employees that can be filtered locally, but only when the current
 * user's employee-management connector count allows it. LoadAsync resets paging and calls
 * FetchDataAsync. FetchDataAsync appends each fetched page to _allEmployees and advances
 * _currentPage, then ApplyFilter rebuilds the bound Employees collection from that buffer. Search
 * text only filters pages already fetched. LoadMore pulls the next page, and Refresh clears the
 * search and starts again from page zero. ShowEmpty and ShowLoadMore are computed, so their change
 * notifications are raised by hand after each fetch and filter.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;

using Ralvelia.Views.Pages;

namespace Ralvelia.ViewModels.PageViewModels;

// ─────────────────────────────────────────────────────────────
//  ViewModel: NhanVienChamCongPage
// ─────────────────────────────────────────────────────────────
public partial class NhanVienChamCongPageVM : ObservableObject
{
    private readonly IAttendanceService _attendanceService;
    private readonly IPageNavigationService _nav;

    /// <summary>
    /// A page that returns exactly this many items is taken to mean more may follow.
    /// </summary>
    private const int PAGE_SIZE = 20;

    // ── UI State ──
    [ObservableProperty] private bool isLoading;
    [ObservableProperty] private bool isLoadingMore;

    /// <summary>
    /// Zero-based index of the next page to request; it only advances after a non-null result.
    /// </summary>
    private int _currentPage = 0;

    /// <summary>
    /// These are computed from other state and are not notified automatically, so FetchDataAsync
    /// and ApplyFilter raise them explicitly.
    /// </summary>
    public bool ShowEmpty      => !IsLoading && !ShowFeatureLocked && Employees.Count == 0;
    public bool ShowLoadMore   => !IsLoading && !IsLoadingMore && HasMore && Employees.Count > 0;

    // ── Feature Lock ──
    public bool ShowFeatureLocked =>
        GlobalCurrentUserState.Instance.User == null || !AllowEmployeeMgtFeature;
    /// <summary>
    /// A missing user or a connector count of zero locks the feature; a count of one or more
    /// unlocks it.
    /// </summary>
    public bool AllowEmployeeMgtFeature =>
        (GlobalCurrentUserState.Instance.User?.NumberEmployeeMgtConnector ?? 0) >= 1;
    public bool ShowContent => !ShowFeatureLocked;

    // ── Search ──
    [ObservableProperty]
    private string searchText = "";

    // ── Employees ──
    public ObservableCollection<ActiveEmployeeDto> Employees { get; } = new();

    // ── All employees (for filtering) ──
    private readonly System.Collections.Generic.List<ActiveEmployeeDto> _allEmployees = new();

    [ObservableProperty]
    private bool hasMore = true;

    public NhanVienChamCongPageVM(
        IAttendanceService attendanceService,
        IPageNavigationService nav)
    {
        _attendanceService = attendanceService;
        _nav               = nav;
    }

    // ─────────────────────────────────────────────────────────

    /// <summary>Load dữ liệu lần đầu</summary>
    public async Task LoadAsync()
    {
        // When locked, no data is fetched; these notifications let the view switch to the locked
        // panel, because the properties read global user state that nothing else here raises.
        if (ShowFeatureLocked)
        {
            OnPropertyChanged(nameof(ShowFeatureLocked));
            OnPropertyChanged(nameof(ShowContent));
            return;
        }

        _currentPage = 0;
        _allEmployees.Clear();
        HasMore = true;
        await FetchDataAsync(isRefresh: true);
    }

    private async Task FetchDataAsync(bool isRefresh = false)
    {
        if (isRefresh)
            IsLoading = true;
        else
            IsLoadingMore = true;

        try
        {
            var result = await _attendanceService.GetActiveEmployeesAsync(_currentPage, PAGE_SIZE);

            if (result != null)
            {
                var content = result.Content ?? new List<ActiveEmployeeDto>();

                if (isRefresh)
                    _allEmployees.Clear();

                _allEmployees.AddRange(content);

                // For example, 20 items keep HasMore true and 7 set it false; if the total is an
                // exact multiple of 20, one extra request returns nothing and then ends paging.
                HasMore = content.Count == PAGE_SIZE;
                _currentPage++;

                ApplyFilter();
            }
            else
            {
                HasMore = false;
            }
        }
        catch (Exception)
        {
            // Failures are swallowed: paging stops, _currentPage stays put and the list is left as
            // it was.
            HasMore = false;
        }
        finally
        {
            IsLoading     = false;
            IsLoadingMore = false;
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowLoadMore));
        }
    }

    private void ApplyFilter()
    {
        // Runs on the UI dispatcher because Employees is bound to the view and must change on that
        // thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            Employees.Clear();
            var search = SearchText?.Trim().ToLower() ?? "";
            foreach (var emp in _allEmployees)
            {
                // Case-insensitive substring match on Name; an empty search keeps every employee,
                // while a non-empty one drops employees with no name.
                if (!string.IsNullOrEmpty(search)
                    && !(emp.Name?.ToLower().Contains(search) ?? false))
                    continue;
                Employees.Add(emp);
            }
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowLoadMore));
        });
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    // ─────────────────────────────────────────────────────────
    //  Commands
    // ─────────────────────────────────────────────────────────

    [RelayCommand]
    private async Task Refresh()
    {
        // Clearing the search first triggers a filter pass, so the reload starts unfiltered.
        SearchText = "";
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadMore()
    {
        // Prevents overlapping page requests and fetching after the last page.
        if (IsLoadingMore || !HasMore) return;
        await FetchDataAsync(isRefresh: false);
    }

    [RelayCommand]
    private void GoToDetail(ActiveEmployeeDto employee)
    {
        var detailPage = App.ServiceProvider?.GetRequiredService<ChiTietNhanVienPage>();
        if (detailPage != null)
        {
            // The page comes from the container and must be given the employee before navigation.
            detailPage.Initialize(_nav, employee);
            _nav.NavigateTo(detailPage);
        }
    }

    [RelayCommand]
    private void OpenRegistrationUrl()
    {
        try
        {
            // UseShellExecute lets the operating system open the address in the default browser;
            // any launch failure is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://account.vendor.example/")
            {
                UseShellExecute = true
            });
        }
        catch (Exception) { /* ignored */ }
    }

    [RelayCommand]
    private void GoBack() => _nav.GoBack();
}

public class ThongKeItem
{
    public string  Label { get; set; } = string.Empty;
    public decimal Value { get; set; }
    public string  Color { get; set; } = "#000000";
}

public class OrderSourceFilterItem
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
