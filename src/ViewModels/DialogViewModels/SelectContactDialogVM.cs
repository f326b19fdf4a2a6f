/*
 * Backs a contact picker dialog that loads contacts from IDineInService in pages of 20. Initialize
 * must be called before any query runs, and after that each change to the search text restarts the
 * list from page 0. LoadMoreAsync appends later pages. A version counter shared by both paths
 * drops replies from searches that have since been replaced. The constructor subscribes to the
 * FeatureState singleton, and the handler is removed when the dialog closes through SelectContact
 * or Cancel, which also set Result for the caller.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Ralvelia.Models;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.DialogViewModels
{
    public partial class SelectContactDialogVM : ObservableObject
    {
        /// <summary>
        /// Assigned in Initialize; both query methods return early while it is null.
        /// </summary>
        private IDineInService _dineInService;
        /// <summary>
        /// Page number passed to the next LoadMoreAsync call; it is set to 1 once the first page
        /// arrives and goes up by one per appended page.
        /// </summary>
        private int _pageIndex = 0;
        private const int PAGE_SIZE = 20;
        /// <summary>
        /// Goes false when a page comes back short: 20 results means more may exist, while 13 stops
        /// further loading.
        /// </summary>
        private bool _hasMore = true;
        /// <summary>
        /// Keeps search-text changes made before Initialize from starting queries.
        /// </summary>
        private bool _initialized = false; // 初始化完成标记
        /// <summary>
        /// Raised by each reset search; the pending calls compare their captured copy with it to
        /// tell whether their results are still wanted.
        /// </summary>
        private int _searchVersion = 0;

        [ObservableProperty]
        private ObservableCollection<ContactBook> _contacts = new();

        [ObservableProperty]
        private string _searchText = string.Empty;

        [ObservableProperty]
        private bool _isLoading = false;

        [ObservableProperty]
        private bool _isLoadingMore = false;

        // ⭐️ 新增：根据功能权限决定是否显示“物料转移单/代配单”
        public bool ShowInventoryTransferNote =>
            State.FeatureState.Instance.AllowInventoryFeature;

        public SelectContactDialogVM()
        {
            // 订阅功能状态变化
            State.FeatureState.Instance.PropertyChanged += OnFeatureStateChanged;
        }

        private void OnFeatureStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(State.FeatureState.AllowInventoryFeature))
            {
                // 通知 UI 更新 ShowInventoryTransferNote 属性
                OnPropertyChanged(nameof(ShowInventoryTransferNote));
            }
        }

        // 最终选中的联系人（供外部读取）
        public ContactBook? Result { get; private set; }

        // 请求滚动到列表首项的事件（View 订阅后执行滚动逻辑）
        public event Action? ScrollToTopRequested;

        /// <summary>
        /// Starts the first-page query without awaiting it, so the method returns before any
        /// contacts arrive.
        /// </summary>
        public void Initialize(IDineInService dineInService)
        {
            _dineInService = dineInService;
            _initialized = true; // 标记初始化完成

            // 加载第一页数据
            _ = SearchAndResetAsync();
        }

        private async Task SearchAndResetAsync()
        {
            if (_dineInService == null) return;

            // If "a" then "ab" are typed, the first call gets version 1 and the second gets
            // version 2; when the reply for "a" arrives the counter is 2, so that reply is
            // dropped.
            var version = ++_searchVersion;
            _pageIndex = 0;
            _hasMore = true;
            IsLoading = true;

            try
            {
                var results = await _dineInService.QueryContactBooksAsync(SearchText ?? string.Empty, 0, PAGE_SIZE);
                if (version != _searchVersion)
                    return;
                // 直接赋值（会触发属性更新通知），不再 Clear + Add
                Contacts = new ObservableCollection<ContactBook>(results);
                _hasMore = results.Count == PAGE_SIZE;
                _pageIndex = 1;

                // 通知 View：搜索结果已更新/滚到顶部
                ScrollToTopRequested?.Invoke();
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Only the newest search clears IsLoading, so an older call that finishes late
                // does not hide the loading state of the one still running.
                if (version == _searchVersion)
                    IsLoading = false;
            }
        }

        /// <summary>
        /// Generated hook for SearchText that runs on every change and starts a new first-page
        /// search.
        /// </summary>
        partial void OnSearchTextChanged(string value)
        {
            if (!_initialized)
                return;
            _ = SearchAndResetAsync();
        }

        [RelayCommand]
        public async Task LoadMoreAsync()
        {
            // Refuses to run while a reset or another page load is in progress, or after a short
            // page showed there is nothing more.
            if (_dineInService == null || !_hasMore || IsLoadingMore || IsLoading)
                return;

            IsLoadingMore = true;
            // Captures the version without raising it, so a reset search that starts during this
            // load makes its results stale.
            var version = _searchVersion;

            try
            {
                var results = await _dineInService.QueryContactBooksAsync(SearchText ?? string.Empty, _pageIndex, PAGE_SIZE);
                if (version != _searchVersion)
                    return;
                foreach (var item in results)
                {
                    Contacts.Add(item);
                }

                _hasMore = results.Count == PAGE_SIZE;
                _pageIndex++;
            }
            catch (Exception ex)
            {
            }
            finally
            {
                // Cleared whatever the version is, unlike IsLoading, because only one page load
                // can run at a time.
                IsLoadingMore = false;
            }
        }

        [RelayCommand]
        private void SelectContact(ContactBook contact)
        {
            if (contact == null)
                return;

            Result = contact;
            // Removes the singleton subscription so the closed dialog no longer receives feature
            // changes.
            State.FeatureState.Instance.PropertyChanged -= OnFeatureStateChanged;
            // Closes the enclosing DialogHost with true as the dialog result; Cancel passes false.
            DialogHost.CloseDialogCommand.Execute(true, null);
        }

        [RelayCommand]
        private void Cancel()
        {
            Result = null;
            State.FeatureState.Instance.PropertyChanged -= OnFeatureStateChanged;
            DialogHost.CloseDialogCommand.Execute(false, null);
        }
    }
}
