/*
 * Backs an address search dialog. Each edit to SearchQuery cancels the pending search, and queries
 * longer than three characters are searched after 800 ms of no typing. Because that search runs in
 * a thread-pool continuation, its property updates are sent to the WPF dispatcher, and an atomic
 * version counter discards replies from older searches. Picking a suggestion fetches its details
 * and closes the dialog with coordinates. Manual entry closes it with zero coordinates, unless the
 * text equals the address of a listed result.
 */
using Ralvelia.Models;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.ViewModels.DialogViewModels
{
    public partial class SelectLocationDialogVM : ObservableObject
    {
        /// <summary>
        /// Assigned in Initialize; search and selection return early while it is null.
        /// </summary>
        private IOrderService _orderService;

        // 接口调用的防抖处理
        private CancellationTokenSource? _debounceCts;
        /// <summary>
        /// Incremented with Interlocked because searches start on thread-pool threads.
        /// </summary>
        private int _searchVersion;

        [ObservableProperty]
        private string _searchQuery = string.Empty;

        [ObservableProperty]
        private bool _isSearching;

        [ObservableProperty]
        private ObservableCollection<AddressPoi> _addressResults = new();

        [ObservableProperty]
        private bool _showEmptyState;

        public AddressLocation? Result { get; private set; }

        public void Initialize(IOrderService orderService, string currentAddress = "")
        {
            _orderService = orderService;
            // Assigned after the service so that the search this triggers can use it; an address
            // such as "12 Main St" is longer than three characters and is searched after the
            // delay.
            SearchQuery = currentAddress;
        }

        private async Task SearchAddressAsync(string keyword)
        {
            if (_orderService == null) return;

            var version = Interlocked.Increment(ref _searchVersion);
            try
            {
                // Dispatcher.Invoke is needed because this method runs off the UI thread when it
                // is reached from the debounce continuation.
                Application.Current?.Dispatcher.Invoke(() => IsSearching = true);

                var results = await _orderService.FindAddressAsync(keyword);
                if (version != _searchVersion)
                    return;

                // 更新列表
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    AddressResults = new ObservableCollection<AddressPoi>(results);
                    // The empty state appears only when a query longer than three characters
                    // returns no matches.
                    ShowEmptyState = results.Count == 0 && keyword.Length > 3;
                });
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Only the newest search turns the indicator off, so an older one cannot hide it
                // while a newer search is running.
                if (version == _searchVersion)
                    Application.Current?.Dispatcher.Invoke(() => IsSearching = false);
            }
        }

        [RelayCommand]
        private async Task SelectSuggestedAddress(AddressPoi? poi)
        {
            if (poi == null || _orderService == null) return;

            // Set directly without the dispatcher because commands run on the UI thread.
            IsSearching = true; // 借用 loading 状态显示加载中
            try
            {
                var suggestion = await _orderService.GetAddressDetailsAsync(poi);

                // Without a location the dialog stays open and Result is left unchanged.
                if (suggestion?.location != null)
                {
                    Result = new AddressLocation
                    {
                        name = suggestion.name ?? string.Empty,
                        address = suggestion.address ?? string.Empty,
                        location = new AddressCoordinate
                        {
                            latitude = suggestion.location.latitude,
                            longitude = suggestion.location.longitude
                        }
                    };
                    DialogHost.CloseDialogCommand.Execute(true, null);
                }
            }
            catch (Exception)
            {
                // 静默失败
            }
            finally
            {
                IsSearching = false;
            }
        }

        // 支持自定义输入地址（无定位）
        [RelayCommand]
        private void UseManualAddress()
        {
            if (string.IsNullOrWhiteSpace(SearchQuery)) return;

            // 如果恰好选了下拉列表里的，优先用下拉的 POI（带经纬度）
            var matchedPoi = AddressResults.FirstOrDefault(a => a.address == SearchQuery);
            if (matchedPoi != null)
            {
                // Starts the detail lookup without awaiting it, so this method returns at once and
                // the dialog closes later, when the details arrive with a location.
                SelectSuggestedAddress(matchedPoi);
                return;
            }

            // Free text is kept as the address, with an empty name and latitude and longitude of
            // 0.
            Result = new AddressLocation
            {
                name = string.Empty,
                address = SearchQuery,
                location = new AddressCoordinate { latitude = 0, longitude = 0 } // 手动输入无经纬度
            };
            DialogHost.CloseDialogCommand.Execute(true, null);
        }

        [RelayCommand]
        private void Cancel()
        {
            Result = null;
            DialogHost.CloseDialogCommand.Execute(false, null);
        }

        [RelayCommand]
        private void ClearSearch()
        {
            // Setting the query to empty also runs OnSearchQueryChanged, which cancels any pending
            // debounced search.
            SearchQuery = string.Empty;
            AddressResults.Clear();
            ShowEmptyState = false;
        }

        // 输入监听器，实现打字防抖
        partial void OnSearchQueryChanged(string value)
        {
            // Typing "Park" and then "Parks" within 800 ms cancels the first delay, so only
            // "Parks" is searched.
            _debounceCts?.Cancel();
            ShowEmptyState = false;

            // Short input such as "Par" clears the list and starts no search.
            if (string.IsNullOrWhiteSpace(value) || value.Length <= 3)
            {
                AddressResults.Clear();
                return;
            }

            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;

            // 延迟 800ms 后执行搜索
            Task.Delay(800, token).ContinueWith(async _ =>
            {
                // Covers a cancel that arrives after the delay has finished but before the
                // continuation runs.
                if (token.IsCancellationRequested) return;

                await SearchAddressAsync(value);
            }, token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
        }
    }
}
