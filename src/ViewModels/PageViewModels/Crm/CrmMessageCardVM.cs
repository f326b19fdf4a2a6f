/*
 * Turns one sent message record into display values that are computed once in the constructor,
 * plus selection and expand/collapse state. The content is parsed into key/value rows. The
 * collapsed card shows up to PreviewRows rows and the expanded card shows all of them, and
 * VisibleRows and MoreText are re-raised whenever IsExpanded changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.ViewModels.PageViewModels.Crm
{
    // Thẻ hiển thị một tin Zalo đã gửi; mở rộng/thu gọn để xem hết nội dung.
    public sealed partial class CrmMessageCardVM : ObservableObject
    {
        /// <summary>
        /// Collapsed row limit; it also drives CanExpand, MoreText and how many values the one-line
        /// preview joins.
        /// </summary>
        private const int PreviewRows = 3;
        private readonly List<CrmKeyValue> _rows;

        public CrmMessageCardVM(CrmZaloOaMessage item)
        {
            var status = CrmFormat.ParseMessageStatus(item.Response);
            _rows = CrmFormat.ParseMessageContent(item.Content);
            // Sent time is preferred, with creation time as the fallback; if neither parses, Meta
            // omits the time and SentText uses its placeholder.
            var when = CrmFormat.ParseDate(item.SentTime) ?? CrmFormat.ParseDate(item.CreateTime);

            Phone = CrmFormat.FormatPhone(item.ReceiverPhone);
            Meta = (when?.ToString("HH:mm  dd/MM/yyyy") ?? string.Empty)
                 + (item.TemplateId is not (null or 0) ? $"   Mẫu #{item.TemplateId}" : string.Empty);
            SentText = when?.ToString("HH:mm, dd/MM/yyyy") ?? "Không rõ thời gian";
            TemplateText = item.TemplateId is not (null or 0) ? $"Mẫu #{item.TemplateId}" : null;
            Success = status.Success;
            // Reason is set only for failures that carry a non-empty message.
            Reason = !status.Success && !string.IsNullOrEmpty(status.Message) ? status.Message : null;
            // Joins the first PreviewRows - 1 values, so rows A, B, C, D give "A  /  B"; with no
            // rows it falls back to Reason, then a placeholder.
            PreviewText = _rows.Count > 0
                ? string.Join("  /  ", _rows.Take(PreviewRows - 1).Select(r => r.Value))
                : Reason ?? "Không có nội dung";
        }

        public string Phone { get; }
        public string Meta { get; }
        public string SentText { get; }
        public string? TemplateText { get; }
        public string PreviewText { get; }
        public IReadOnlyList<CrmKeyValue> AllRows => _rows;
        public bool Success { get; }
        public string StatusText => Success ? "Thành công" : "Thất bại";
        public string? Reason { get; }
        public bool HasContent => _rows.Count > 0;
        /// <summary>
        /// Because this needs more than PreviewRows rows, MoreText's count is positive whenever it
        /// is shown; for example, 5 rows give "Xem thêm 2 dòng".
        /// </summary>
        public bool CanExpand => _rows.Count > PreviewRows;

        [ObservableProperty]
        private bool isSelected;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(VisibleRows), nameof(MoreText))]
        private bool isExpanded;

        /// <summary>
        /// When collapsed, each read builds a new list of at most PreviewRows rows.
        /// </summary>
        public IReadOnlyList<CrmKeyValue> VisibleRows => IsExpanded ? _rows : _rows.Take(PreviewRows).ToList();
        public string MoreText => IsExpanded ? "Thu gọn" : $"Xem thêm {_rows.Count - PreviewRows} dòng";

        [RelayCommand]
        private void ToggleExpanded() => IsExpanded = !IsExpanded;
    }
}
