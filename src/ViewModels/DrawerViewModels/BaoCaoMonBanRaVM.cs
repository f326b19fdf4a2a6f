/*
 * Builds the sold-items report. On each summary change it drops shipping-fee entries, splits the
 * remaining items into main dishes and "++" option items, sorts each group by sell count
 * descending, and totals them. Each group feeds a new SoldLeaderboardVM, which ranks the rows,
 * computes share percentages and shows a collapsed, expanded or keyword-filtered subset in
 * VisibleRows. The search text is pushed into both boards whenever it changes and is re-applied
 * after every rebuild, so a new summary keeps the current filter. Copy writes the totals and all
 * raw items, shipping included, to the clipboard as tab-separated lines.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvelia.ViewModels.DrawerViewModels;

/// <summary>
/// Bảng dùng chung cho cả hai bảng xếp hạng. Có sẵn giới hạn dòng hiển thị,
/// toggle Xem tất cả / Thu gọn và lọc theo từ khóa.
/// </summary>
public partial class SoldLeaderboardVM : ObservableObject
{
    /// <summary>
    /// Rows shown while collapsed and unfiltered; a list longer than this gets the toggle button.
    /// </summary>
    private const int CollapsedRowCount = 15;
    /// <summary>
    /// Full ranked list, built once in the constructor; filtering and collapsing only choose which
    /// of these rows are copied into VisibleRows.
    /// </summary>
    private readonly List<SoldItemRow> _allRows;

    /// <summary>Thu gọn: hiện 15 dòng đầu; mở rộng: hiện tất cả.</summary>
    [ObservableProperty]
    private bool isExpanded;

    [ObservableProperty]
    private bool hasItems;

    /// <summary>Có hiện nút Xem tất cả / Thu gọn không.</summary>
    [ObservableProperty]
    private bool canToggle;

    [ObservableProperty]
    private string toggleText = string.Empty;

    [ObservableProperty]
    private string emptyStateText = string.Empty;

    /// <summary>
    /// Trimmed keyword, where empty means no filter; it is set only through ApplyFilter.
    /// </summary>
    private string _filter = string.Empty;

    /// <summary>
    /// Frozen brushes are immutable in WPF, so these statics can be shared by every board instance.
    /// </summary>
    private static readonly System.Windows.Media.Brush MainAccent = CreateFrozenBrush(57, 74, 203);
    private static readonly System.Windows.Media.Brush ToppingAccent = CreateFrozenBrush(34, 139, 34);
    private static readonly System.Windows.Media.Brush MainSoft = CreateFrozenBrush(232, 235, 251);
    private static readonly System.Windows.Media.Brush ToppingSoft = CreateFrozenBrush(227, 244, 239);

    public SoldLeaderboardVM(string title, bool isTopping, string emptyText,
        IReadOnlyList<SalesReportSummaryItem> items, decimal total)
    {
        Title = title;
        IsTopping = isTopping;
        EmptyText = emptyText;
        // Fixed at construction and formatted with invariant thousand separators, e.g. 3 items
        // totalling 1234 gives "3 món, 1,234 phần".
        MetaText = $"{items.Count} món, {total.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture)} phần";

        // Rank follows input order, so the caller must pass items already sorted. Share is
        // sellCount / total * 100, e.g. 25 of 200 gives 12.5, and it is 0 when total is 0 so there
        // is no division by zero.
        _allRows = items.Select((item, index) => new SoldItemRow
        {
            Rank = index + 1,
            Name = item.itemName ?? string.Empty,
            CountText = (item.sellCount ?? 0).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture),
            SharePercent = total > 0 ? (double)((item.sellCount ?? 0) / total * 100) : 0,
        }).ToList();

        // Fills VisibleRows and the derived flags before the view first binds.
        RefreshVisibleRows();
    }

    public string Title { get; }
    public bool IsTopping { get; }
    public string EmptyText { get; }
    public string MetaText { get; }

    public System.Windows.Media.Brush AccentBrush => IsTopping ? ToppingAccent : MainAccent;
    public System.Windows.Media.Brush AccentSoftBrush => IsTopping ? ToppingSoft : MainSoft;
    public bool HasNoItems => !HasItems;

    public ObservableCollection<SoldItemRow> VisibleRows { get; } = new();

    [RelayCommand]
    private void Toggle()
    {
        IsExpanded = !IsExpanded;
    }

    /// <summary>
    /// Generated hook, so every expand or collapse re-slices the rows.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => RefreshVisibleRows();

    /// <summary>Lọc theo từ khóa (không phân biệt hoa thường). Chuỗi rỗng = hiện tất cả.</summary>
    public void ApplyFilter(string filter)
    {
        // Null becomes empty, so passing null clears the filter.
        _filter = filter?.Trim() ?? string.Empty;
        RefreshVisibleRows();
    }

    /// <summary>
    /// HasNoItems is computed, so its change notification must be raised by hand whenever HasItems
    /// changes.
    /// </summary>
    partial void OnHasItemsChanged(bool value) => OnPropertyChanged(nameof(HasNoItems));

    private static System.Windows.Media.Brush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    private void RefreshVisibleRows()
    {
        var filtering = _filter.Length > 0;
        var matched = filtering
            ? _allRows.Where(r => r.Name.Contains(_filter, StringComparison.CurrentCultureIgnoreCase)).ToList()
            : _allRows;

        // While filtering, every match is shown and hiddenCount is 0, which hides the toggle and
        // ignores IsExpanded. Unfiltered with 40 rows, hiddenCount is 25, the collapsed view shows
        // 15 rows and the text reads "Xem tất cả 40 món". With 15 rows or fewer the toggle is
        // hidden.
        var hiddenCount = filtering ? 0 : Math.Max(matched.Count - CollapsedRowCount, 0);
        IEnumerable<SoldItemRow> visible = !filtering && !IsExpanded
            ? matched.Take(CollapsedRowCount)
            : matched;

        // Rows are reused from _allRows, so a filtered row keeps its original Rank rather than
        // being renumbered.
        VisibleRows.Clear();
        foreach (var row in visible)
        {
            VisibleRows.Add(row);
        }

        HasItems = VisibleRows.Count > 0;
        // Separates "nothing matches the keyword" from "no data at all".
        EmptyStateText = filtering ? $"Không có món nào khớp \"{_filter}\"" : EmptyText;
        CanToggle = hiddenCount > 0;
        ToggleText = IsExpanded ? "Thu gọn" : $"Xem tất cả {matched.Count} món";
    }
}

public partial class BaoCaoMonBanRaVM : SalesReportVMBase
{
    public const string ReportSoldProductsUrl = "https://store.example/dashboard/general-report/sold-products/";

    /// <summary>Prefix của các món thuộc nhóm tuỳ chọn (Size, Toppings, ...).</summary>
    private const string ToppingPrefix = "++";

    /// <summary>Tên phí ship — không phải món, bỏ khỏi tổng và bảng xếp hạng.</summary>
    private const string PhiShipNameEn = "Shipping fee";

    /// <summary>
    /// Computed, and notified from OnHasReportItemsChanged.
    /// </summary>
    public bool HasNoReportItems => !HasReportItems;

    [ObservableProperty]
    decimal totalItemSold;

    [ObservableProperty]
    decimal totalMainItemSold;

    [ObservableProperty]
    decimal totalToppingItemSold;

    [ObservableProperty]
    decimal totalShipping;

    [ObservableProperty]
    bool hasShipping;

    [ObservableProperty]
    bool hasReportItems;

    [ObservableProperty]
    SoldLeaderboardVM mainBoard;

    [ObservableProperty]
    SoldLeaderboardVM toppingBoard;

    [ObservableProperty]
    string searchText = string.Empty;

    /// <summary>Dữ liệu gốc (còn có mục phí ship) dùng khi copy.</summary>
    private List<SalesReportSummaryItem> _reportItems = new();

    protected override string DetailReportUrl => ReportSoldProductsUrl;

    public BaoCaoMonBanRaVM() : base(ReportTypeOptionFactory.BuildMonBanRaList())
    {
        // Builds totals and boards from the summary held at construction, so the bindings see
        // boards from the start.
        OnSummaryChanged();
    }

    /// <summary>Phí ship không phải món ăn — bỏ khỏi tổng và các bảng xếp hạng.</summary>
    private static bool IsShippingItem(SalesReportSummaryItem item) =>
        item.itemName == "Phí ship" || item.itemName == PhiShipNameEn;

    /// <summary>Món prefix "++" là tuỳ chọn của món chính, không phải món bán riêng.</summary>
    private static bool IsToppingItem(SalesReportSummaryItem item) =>
        (item.itemName ?? string.Empty).StartsWith(ToppingPrefix);

    /// <summary>
    /// Null sell counts are summed as 0.
    /// </summary>
    private static decimal SumSellCount(IEnumerable<SalesReportSummaryItem> items) =>
        items.Sum(item => item.sellCount ?? 0);

    /// <summary>
    /// Email sending is delegated to the dish-report service call.
    /// </summary>
    protected override Task<bool> SendReportEmailApiAsync(ReportSales reportSales) =>
        ReportService.SendDishesReportEmailAsync(reportSales);

    protected override void OnSummaryChanged()
    {
        // A missing summary or item list becomes an empty list, giving zero totals and empty
        // boards.
        _reportItems = Report.ReportSalesSummary?.reportItems ?? new List<SalesReportSummaryItem>();

        // Shipping is matched by exact name in either language; any other spelling is counted as a
        // dish.
        var menuItems = _reportItems.Where(item => !IsShippingItem(item)).ToList();
        var mainItems = menuItems
            .Where(item => !IsToppingItem(item))
            .OrderByDescending(item => item.sellCount ?? 0)
            .ToList();
        var toppingItems = menuItems
            .Where(IsToppingItem)
            .OrderByDescending(item => item.sellCount ?? 0)
            .ToList();
        var shippingItems = _reportItems.Where(IsShippingItem).ToList();

        TotalMainItemSold = SumSellCount(mainItems);
        TotalToppingItemSold = SumSellCount(toppingItems);
        // The grand total excludes shipping, which is kept separately in TotalShipping.
        TotalItemSold = TotalMainItemSold + TotalToppingItemSold;
        TotalShipping = SumSellCount(shippingItems);
        HasShipping = shippingItems.Count > 0;
        HasReportItems = _reportItems.Count > 0;

        // Boards are replaced rather than updated, so each summary change resets them to
        // collapsed; the current filter is re-applied right after.
        MainBoard = new SoldLeaderboardVM("Món chính", false, "Chưa có món chính nào được bán",
            mainItems, TotalMainItemSold);
        ToppingBoard = new SoldLeaderboardVM("Món thêm", true, "Chưa có món thêm nào được bán",
            toppingItems, TotalToppingItemSold);
        MainBoard.ApplyFilter(SearchText);
        ToppingBoard.ApplyFilter(SearchText);
    }

    partial void OnHasReportItemsChanged(bool value) => OnPropertyChanged(nameof(HasNoReportItems));

    partial void OnSearchTextChanged(string value)
    {
        // Null-conditional calls guard against a search change arriving before the boards exist.
        MainBoard?.ApplyFilter(value);
        ToppingBoard?.ApplyFilter(value);
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    [RelayCommand]
    private void CopyToClipboard()
    {
        var builder = new StringBuilder();
        // Tab and CRLF separators let the text paste into spreadsheet columns and rows; decimals
        // use default formatting.
        builder.Append("Tổng món bán ra\t").Append(TotalItemSold).Append("\r\n");
        builder.Append("Tổng món chính\t").Append(TotalMainItemSold).Append("\r\n");
        builder.Append("Tổng món thêm\t").Append(TotalToppingItemSold).Append("\r\n");

        // Iterates the raw items in their original order, shipping included, not the sorted or
        // filtered board rows.
        foreach (var item in _reportItems)
        {
            var name = item.itemName ?? string.Empty;
            // Prefix "'" giữ món tuỳ chọn "++" thành chuỗi khi dán vào Excel/Google Sheets.
            if (name.StartsWith(ToppingPrefix))
            {
                name = $"'{name}";
            }

            builder.Append(name).Append('\t').Append(item.sellCount ?? 0).Append("\r\n");
        }

        try
        {
            // The toast is shown only if SetText succeeds; any exception skips it with no message.
            Clipboard.SetText(builder.ToString());
            MaterialDialogHelper.ShowSuccessToast("Đã sao chép.", 5000);
        }
        catch (Exception)
        {
            // Clipboard có thể không truy cập được (ứng dụng khác đang giữ) — bỏ qua.
        }
    }

    [RelayCommand]
    async Task ShowHelpTextAsync()
    {
        string[] listNotes =
        {
            "Các món bắt đầu bằng ++ là món thuộc \"NHÓM TUỲ CHỌN\", có thể là kích cỡ, món thêm, loại sốt...",
            "Số lượng của món ++ là số lượng suất khách hàng chọn.",
            "Các tên món dù chỉ khác biệt nhau 1 dấu cách, vẫn được tính là 2 món khác nhau.",
            "Có thể bấm Sao chép để dán vào excel hoặc google sheet để thao tác nhanh hơn.",
        };

        // Each note becomes a bullet line in a single warning dialog.
        await MaterialDialogHelper.ShowWarningAsync(
            string.Join("\n", listNotes.Select(note => "• " + note)),
            "Lưu ý");
    }
}
