using Ralvelia.Models.WebsiteReview;
using Ralvelia.Navigation;
using Ralvelia.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// Quản lý trang xem đánh giá website đặt món
    /// Hỗ trợ tải theo trang, lọc theo khoảng ngày, phản hồi và xóa phản hồi
    /// </summary>
    public partial class ReviewFromWebsitePageVM : ObservableObject
    {
        private readonly IWebsiteReviewService _reviewService;
        private readonly IPageNavigationService _nav;

        private const int PAGE_SIZE = 20;
        
        // Lưu trang tiếp theo cần tải. _hasMore quyết định có load more hay không.
        private int _nextPage;

        // Cờ chặn tải trùng khi đang có một lần tải
        private bool _hasMore;
        private bool _isFetching;
        
        // Nếu lọc về ngày mới hoặc tải lại, số tham chiếu được tăng lên để bỏ qua phản hồi cũ
        private int _requestId;
        
          // Hiển thị loading footer
        [ObservableProperty] private bool _isLoadingMore;
        // Thông báo lỗi từ server
        [ObservableProperty] private string? _errorMessage;
        private int? _totalElements;
        // Đảm bảo tự tải một lần duy nhất 
        private bool _loaded;
        public DateTime TodayDate => DateTime.Today;

        /// <summary>
        /// The error replaces the list only when nothing is loaded; a failed later page keeps the
        /// loaded reviews visible.
        /// </summary>
        public bool ShowError => !IsLoading && !string.IsNullOrWhiteSpace(ErrorMessage) && Reviews.Count == 0;

        public bool ShowEmpty => !IsLoading && !ShowError && Reviews.Count == 0;

        public bool ShowList => !IsLoading && Reviews.Count > 0;

        /// <summary>
        /// Requires at least one review so the footer is not offered on an empty result.
        /// </summary>
        public bool CanLoadMore => _hasMore && !IsLoadingMore && Reviews.Count > 0;

        // Dòng tóm tắt số lượng và điểm trung bình
        public string SummaryText
        {
            get
            {
                // Falls back to the loaded count when the server sent no total, e.g. before the
                // first page or after a failed first page.
                var total = _totalElements ?? Reviews.Count;
                if (Reviews.Count == 0) return $"{total} đánh giá";

                // The average covers only the loaded reviews, not the whole range: with 20 of 50
                // loaded, it is the mean of those 20.
                var avg = Reviews.Average(r => r.Rating);
                return $"{total} đánh giá  ·  ★ {avg:F1}";
            }
        }
            // Trạng thái đang tải trang đầu tiên
        [ObservableProperty] private bool _isLoading = true;
            
        // Mặc định khoảng lọc là 7 ngày gần nhất 
        [ObservableProperty] private DateTime _fromDate = DateTime.Today.AddDays(-6);
        [ObservableProperty] private DateTime _toDate = DateTime.Today;

        // Danh sách đánh giá hiển thị, tăng dần bởi load more
        public ObservableCollection<WebsiteReview> Reviews { get; } = new();

        public ReviewFromWebsitePageVM(IWebsiteReviewService reviewService, IPageNavigationService nav)
        {
            _reviewService = reviewService;
            _nav = nav;
        }
            // Được gọi từ code-behind khi Loaded
        public void OnLoaded()
        {
            // The view can raise Loaded more than once, e.g. when navigated back to; the first
            // load runs only once.
            if (_loaded) return;
            _loaded = true;
            // Fire and forget; errors are handled inside FetchPageAsync.
            _ = ReloadAsync();
        }
        #region Data loading

        // Xóa danh sách và tải lại trang đầu tiên khi khởi tạo hoặc khi người dùng tải lại
        [RelayCommand]
        private async Task ReloadAsync()
        {
            // Ghi dấu phiên tải mới để nếu người dùng đổi ngày thì bỏ qua phản hồi cũ về sau
            var requestId = ++_requestId;

            _nextPage = 0;
            _hasMore = false;
            _totalElements = null;
            Reviews.Clear();
            NotifyListState();

            // The id is captured before the await; any later reload increments _requestId and
            // makes this fetch's results ignored.
            await FetchPageAsync(page: 0, requestId);
        }

        /// <summary>
        /// Tải một trang đánh giá
        /// </summary>

        private async Task FetchPageAsync(int page, int requestId)
        {
            if (page == 0)
            {
                IsLoading = true;
                ErrorMessage = null;
            }
            else
            {
                IsLoadingMore = true;
            }

            _isFetching = true;
            try
            {
                var result = await _reviewService.GetWebsiteReviewsAsync(
                    FromDate.ToString("yyyy-MM-dd"),
                    ToDate.ToString("yyyy-MM-dd"),
                    page,
                    PAGE_SIZE);

                // Phiên tải cũ
                if (requestId != _requestId) return;

                foreach (var review in result.Reviews ?? [])
                    Reviews.Add(review);

                _totalElements = result.TotalElements;
                ErrorMessage = result.ErrorMessage;
                // HasMore receives the count already shown, so it must run after the new page is
                // appended.
                _hasMore = result.HasMore(Reviews.Count);
                // The next page only advances after success; on failure _hasMore is false and load
                // more stops until a reload.
                _nextPage = page + 1;
            }
            catch (Exception)
            {
                // Coi lỗi là không còn review nào
                if (requestId != _requestId) return;
                _hasMore = false;
                // A failed first page empties the list so the summary does not show a count left
                // over from a previous range.
                if (page == 0)
                {
                    Reviews.Clear();
                    _totalElements = null;
                    ErrorMessage = "Không thể tải đánh giá, vui lòng thử lại";
                }
            }
            finally
            {
                // Only the latest fetch may clear the loading flags; a stale fetch finishing late
                // would otherwise hide the spinner of the current one.
                if (requestId == _requestId)
                {
                    IsLoading = false;
                    IsLoadingMore = false;
                }
                // This flag is reset even for a stale fetch, so a load more could start while a
                // newer first page is still pending; that load more then uses the current id.
                _isFetching = false;
                NotifyListState();
            }
        }

        [RelayCommand]
        private async Task LoadMoreAsync()
        {
            // Guards against a double trigger from scrolling while a page is still in flight.
            if (_isFetching || !_hasMore) return;
            // Passes the current id, so a reload started during this fetch makes its results be
            // dropped.
            await FetchPageAsync(_nextPage, _requestId);
        }
        #endregion
        #region Reply 

        // Đánh giá đang được phản hồi, khác null thì form phản hồi mở
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsReplyFormOpen), nameof(ReplyFormTitle), nameof(ReplyQuoteName))]
        private WebsiteReview? _replyTarget;

        // Đang gửi phản hồi thì khóa form
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSubmitReply), nameof(IsNotSubmittingReply))]
        private bool _isSubmittingReply;

        // Lỗi khi gửi phản hồi
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasReplyError))]
        private string? _replyError;

        public bool IsReplyFormOpen => ReplyTarget != null;

        public bool IsNotSubmittingReply => !IsSubmittingReply;

        public bool HasReplyError => !string.IsNullOrEmpty(ReplyError);

        public int ReplyMaxLength => 1000;

        public string ReplyFormTitle => string.IsNullOrWhiteSpace(ReplyTarget?.ReplyContent)
            ? "Phản hồi đánh giá"
            : "Sửa phản hồi";

        public string ReplyQuoteName
        {
            get
            {
                if (ReplyTarget == null) return string.Empty;

                var name = !string.IsNullOrWhiteSpace(ReplyTarget.CustomerName)
                    ? ReplyTarget.CustomerName.Trim()
                    : "Khách hàng";
                return $"{name} · {ReplyTarget.Rating:F1}★";
            }
        }
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ReplyCounterText), nameof(CanSubmitReply))]
        private string _replyContent = string.Empty;
        // Bộ đếm hiển thị kiểu 120/1000
        public string ReplyCounterText => $"{ReplyContent.Length}/{ReplyMaxLength}";

        // Cần có nội dung (nội dung sau khi trim) và không đang gửi
        public bool CanSubmitReply
        {
            get
            {
                // Length is checked after trimming, so surrounding whitespace does not count
                // toward the 1000 limit, while the counter shows the untrimmed length.
                var trimmed = ReplyContent.Trim();
                return !IsSubmittingReply
                       && trimmed.Length > 0
                       && trimmed.Length <= ReplyMaxLength;
            }
        }


            // Tự xóa lỗi của lần gửi trước khi người dùng sửa nội dung
        partial void OnReplyContentChanged(string value)
        {
            ReplyError = null;
        }

        [RelayCommand]
        private void OpenReply(WebsiteReview review)
        {
            // Reviews that do not allow replies never open the form.
            if (review == null || !review.CanReply) return;

            ReplyContent = review.ReplyContent ?? string.Empty;
            ReplyError = null;
            ReplyTarget = review;
        }

        [RelayCommand]
        private void CloseReply()
        {
            // The form stays open while a submit is running so the result has a place to show its
            // error.
            if (IsSubmittingReply) return;
            ReplyTarget = null;
        }

        // Gửi hoặc sửa phản hồi, thành công thì đóng form
        [RelayCommand]
        private async Task SubmitReplyAsync()
        {
            // Không gửi khi chưa chọn đánh giá hợp lệ hoặc nội dung chưa hợp lệ
            if (ReplyTarget is not { Id: not null } || !CanSubmitReply) return;

            var target = ReplyTarget;
            var content = ReplyContent.Trim();

            IsSubmittingReply = true;
            ReplyError = null;
            try
            {
                var result = await _reviewService.ReplyAsync(target.Id!.Value, content);
                if (!result.Success)
                {
                    ReplyError = result.ErrorMessage ?? "Không thể gửi phản hồi, vui lòng thử lại";
                    return;
                }

                // Server trả nội dung canonical, nếu thiếu trường nào thì dùng nội dung vừa gửi làm dự phòng
                var returned = result.Review;
                // The target is the same object held in Reviews, so the list row updates without a
                // reload.
                target.ReplyContent = !string.IsNullOrWhiteSpace(returned?.ReplyContent) ? returned!.ReplyContent : content;
                // Falls back to the local time in round-trip ISO 8601 format when the server gives
                // no reply date.
                target.ReplyDate = !string.IsNullOrWhiteSpace(returned?.ReplyDate) ? returned!.ReplyDate : DateTimeOffset.Now.ToString("o");

                // Cleared before closing the form because CloseReply-style logic treats an open
                // submit as locking the form.
                IsSubmittingReply = false;
                ReplyTarget = null;
            }
            finally
            {
                IsSubmittingReply = false;
            }
        }

           // Xóa phản hồi trên server sau khi người dùng xác nhận
        [RelayCommand]
        private async Task DeleteReplyAsync(WebsiteReview review)
        {
            // IsDeletingReply blocks a second delete of the same review while one is pending.
            if (review is not { Id: not null } || review.IsDeletingReply) return;

            if (MessageBox.Show("Phản hồi sẽ bị gỡ khỏi website đặt món. Bạn chắc chắn?",
                    "Xóa phản hồi",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            review.IsDeletingReply = true;
            try
            {
                var result = await _reviewService.DeleteReplyAsync(review.Id!.Value);
                if (!result.Success)
                {
                    MessageBox.Show(result.ErrorMessage ?? "Không thể xóa phản hồi, vui lòng thử lại",
                        "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Local fields are cleared only after the server confirms removal.
                review.ReplyContent = null;
                review.ReplyDate = null;
            }
            finally
            {
                review.IsDeletingReply = false;
            }
        }

        #endregion
        [RelayCommand]
        private void GoBack()
        {
            if (_nav.CanGoBack) _nav.GoBack(null);
        }

        partial void OnIsLoadingChanged(bool value) => NotifyListState();
        partial void OnIsLoadingMoreChanged(bool value) => NotifyListState();
        partial void OnErrorMessageChanged(string? value) => NotifyListState();

        partial void OnFromDateChanged(DateTime value)
        {
            // Từ ngày không được sau đến ngày
            if (value.Date > ToDate.Date)
                FromDate = ToDate;
        }

        partial void OnToDateChanged(DateTime value)
        {
            // Không cho đến ngày tương lai
            if (value.Date > DateTime.Today)
                ToDate = DateTime.Today;
            else if (value.Date < FromDate.Date)
                ToDate = FromDate;
        }

        /// <summary>
        /// These properties are computed, so their change must be raised by hand whenever loading
        /// state, error or the list changes.
        /// </summary>
        private void NotifyListState()
        {
            OnPropertyChanged(nameof(ShowError));
            OnPropertyChanged(nameof(ShowEmpty));
            OnPropertyChanged(nameof(ShowList));
            OnPropertyChanged(nameof(CanLoadMore));
            OnPropertyChanged(nameof(SummaryText));
        }
    }
}
