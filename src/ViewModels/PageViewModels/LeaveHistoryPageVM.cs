/*
 * Pages through one employee's leave requests from IAttendanceService, 20 at a time, into Items,
 * and builds a leave-balance summary string. LoadAsync resets to page one and replaces the list,
 * while LoadMore fetches the next page and appends to it. The two share _currentPage and _hasMore.
 * _hasMore is recomputed from the running item count against the server's Total, and any failure
 * sets it to false, which hides load-more. ShowEmpty and ShowLoadMore are computed and re-raised
 * in the finally blocks.
 */
using System.Collections.ObjectModel;
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class LeaveHistoryPageVM : ObservableObject
{
    private readonly IAttendanceService _attendanceService;
    private readonly IPageNavigationService _nav;
    /// <summary>
    /// Kept as object and passed unchanged to every GetLeaveRequestsAsync call.
    /// </summary>
    private readonly object _employeeId;

    /// <summary>
    /// One-based and points at the last page added, so LoadMore asks for _currentPage + 1.
    /// </summary>
    private int _currentPage = 1;
    private const int PAGE_LIMIT = 20;
    private bool _hasMore = true;

    public ObservableCollection<LeaveRequestDto> Items { get; } = new();

    [ObservableProperty]
    private bool isLoading = true;

    [ObservableProperty]
    private bool isLoadingMore;

    [ObservableProperty]
    private string leaveBalanceText = "";

    public bool ShowEmpty => !IsLoading && Items.Count == 0;
    /// <summary>
    /// E.g. with Total 45, the button shows after pages of 20 and 40 items, then hides at 45
    /// because 45 &lt; 45 is false.
    /// </summary>
    public bool ShowLoadMore => !IsLoading && !IsLoadingMore && _hasMore && Items.Count > 0;

    public LeaveHistoryPageVM(IAttendanceService attendanceService, IPageNavigationService nav, object employeeId)
    {
        _attendanceService = attendanceService;
        _nav = nav;
        _employeeId = employeeId;
    }

    public async Task LoadAsync()
    {
        _currentPage = 1;
        _hasMore = true;
        IsLoading = true;

        try
        {
            var result = await _attendanceService.GetLeaveRequestsAsync(_employeeId, _currentPage, PAGE_LIMIT);

            // Items and the bound properties are changed on the UI dispatcher, whatever thread the
            // await resumed on.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                // Clearing before the null check means a null result also empties the list and
                // leads to the empty state.
                Items.Clear();
                if (result != null)
                {
                    foreach (var item in result.Items)
                        Items.Add(item);

                    _hasMore = Items.Count < result.Total;
                    _currentPage = 1;

                    // Without a balance in the result, LeaveBalanceText keeps its earlier value.
                    if (result.LeaveBalance != null)
                    {
                        var b = result.LeaveBalance;
                        LeaveBalanceText = $"Còn {b.RemainingDays:0.##}/{b.TotalDays:0.##} ngày phép · Đã dùng {b.UsedDays:0.##} ngày";
                    }
                }
            });
        }
        catch (Exception)
        {
            // On failure Items keeps whatever it held; only paging stops.
            _hasMore = false;
        }
        finally
        {
            IsLoading = false;
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowLoadMore));
        }
    }

    [RelayCommand]
    private async Task LoadMore()
    {
        // Blocks overlapping calls and calls after the last page.
        if (IsLoadingMore || !_hasMore) return;
        IsLoadingMore = true;

        try
        {
            var nextPage = _currentPage + 1;
            var result = await _attendanceService.GetLeaveRequestsAsync(_employeeId, nextPage, PAGE_LIMIT);

            if (result != null)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    foreach (var item in result.Items)
                        Items.Add(item);

                    _hasMore = Items.Count < result.Total;
                    // The page counter advances only after that page's items have been added.
                    _currentPage = nextPage;
                });
            }
            else
            {
                // A null result ends paging, the same as an exception does.
                _hasMore = false;
            }
        }
        catch (Exception)
        {
            _hasMore = false;
        }
        finally
        {
            IsLoadingMore = false;
            // ShowLoadMore depends on IsLoadingMore, so it is re-raised once loading ends.
            OnPropertyChanged(nameof(ShowLoadMore));
        }
    }
}
