using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.DrawerViewModels;

public partial class BaoCaoDoanhThuVM : SalesReportVMBase
{
    /// <summary>
    /// Label builds the row name with the connector index appended; Key is the placeholder name
    /// shown when a platform has no data that day.
    /// </summary>
    private static readonly (string Label, string Key, Func<ReportDetailDate, List<ReportDetailDateSource>?> Source)[] Platforms = new[]
    {
        ("GrabFood", "GrabFood 1", d => d.reportDetailDateGrabs),
        ("SPFood", "SPFood 1", d => d.reportDetailDateSpfs),
        ("KDelivery", "KDelivery 1", d => d.reportDetailDateKDeliverys),
        ("BeFood", "Befood 1", d => d.reportDetailDateBefoods),
        ("Xanh Ngon", "Xanh Ngon 1", d => d.reportDetailDateXanhs),
        ("Shopee", "Shopee 1", d => d.reportDetailDateShopees),
        ("TikTok Shop", "TikTok Shop 1", d => d.reportDetailDateTiktoks),
    };

    [ObservableProperty] private string totalNetRevenueText = "0";
    [ObservableProperty] private string totalExpensesText = "0";
    [ObservableProperty] private bool isMerchantInfoVisible;

    public ObservableCollection<RevenueDayCard> DayCards { get; } = new();
    public ObservableCollection<MerchantNameInfoRow> MerchantNameInfos { get; } = new();

    public BaoCaoDoanhThuVM() : base(ReportTypeOptionFactory.BuildDoanhThuList())
    {
        OnSummaryChanged();
    }

    protected override Task<bool> SendReportEmailApiAsync(ReportSales reportSales) =>
        ReportService.SendRevenueReportEmailAsync(reportSales);

    [RelayCommand]
    private void ShowMerchantInfo() => IsMerchantInfoVisible = true;

    [RelayCommand]
    private void HideMerchantInfo() => IsMerchantInfoVisible = false;

    public const string ReportRevenueUrl = "https://store.example/dashboard/general-report/revenue/";

    protected override string DetailReportUrl => ReportRevenueUrl;

    protected override void OnSummaryChanged()
    {
        var summary = Report.ReportSalesSummary;
        TotalNetRevenueText = FormatNumber(summary?.tongDoanhThuRong);
        TotalExpensesText = FormatNumber(summary?.tongExpenses);
        DayCards.Clear();
        MerchantNameInfos.Clear();

        var days = summary?.reportByDates;
        if (days == null || days.Count == 0) return;

        // With several days, rows are compact and merchant names move to a separate list instead
        // of each row.
        bool multiDay = days.Count > 1;

        foreach (var day in days)
        {
            DayCards.Add(new RevenueDayCard
            {
                Title = $"Ngày {FormatDay(ReportService.ParseJsonDate(day.forDate!))}",
                ShowMerchantInfoButton = multiDay,
                Rows = BuildRows(day, multiDay)
            });
        }

        // Merchant names are read from the first day only, so a connector absent that day is not
        // listed.
        foreach (var (label, key, sources) in Platforms)
        {
            if (!IsPlatformAllowed(label)) continue;
            // A platform with null data yields no merchant rows rather than an error.
            foreach (var item in sources(days[0]) ?? new List<ReportDetailDateSource>())
            {
                MerchantNameInfos.Add(new MerchantNameInfoRow
                {
                    Name = $"{label} {item.connectorIdx}",
                    MerchantName = item.merchantName ?? string.Empty
                });
            }
        }
    }

    /// <summary>
    /// Splits the platform table into delivery platforms and marketplaces, each with its own group
    /// heading.
    /// </summary>
    private static bool IsMarketplacePlatform(string label) =>
        label is "Shopee" or "TikTok Shop";

    /// <summary>
    /// Unknown labels are always allowed; only the two marketplaces are gated by feature flags.
    /// </summary>
    private static bool IsPlatformAllowed(string label) =>
        label switch
        {
            "Shopee" => FeatureState.Instance.AllowShopeeFeature,
            "TikTok Shop" => FeatureState.Instance.AllowTiktokShopFeature,
            _ => true
        };

    private static List<RevenueSourceRow> BuildRows(ReportDetailDate day, bool isMultiDay)
    {
        var rows = new List<RevenueSourceRow>();

        rows.Add(RevenueSourceRow.GroupLabel("Nền tảng đặt món"));
        AddPlatformRows(rows, day, isMultiDay, false);

        // The marketplace heading is only added when at least one marketplace is enabled, so it
        // never stands empty.
        if (FeatureState.Instance.AllowShopeeFeature || FeatureState.Instance.AllowTiktokShopFeature)
        {
            rows.Add(RevenueSourceRow.GroupLabel("Thương mại điện tử"));
            AddPlatformRows(rows, day, isMultiDay, true);
        }

        rows.Add(RevenueSourceRow.GroupLabel("Bán trực tiếp"));
        var directItems = day.reportDetailDateRestos;
        // Null direct data adds no row under the heading; an empty list adds a zeroed "Trực tiếp"
        // placeholder.
        if (directItems != null && directItems.Count > 0)
        {
            rows.AddRange(directItems.Select(item => BuildRow(
                "Trực tiếp" + GetRestoReportName(item),
                item,
                !isMultiDay, false, isDirect: true,
                multiPaymentAmountsText: GetMultiPaymentAmountsText(item))));
        }
        else if (directItems != null)
        {
            rows.Add(new RevenueSourceRow { Name = "Trực tiếp" });
        }

        return rows;
    }

    private static void AddPlatformRows(List<RevenueSourceRow> rows, ReportDetailDate day, bool isMultiDay, bool marketplace)
    {
        foreach (var (label, key, source) in Platforms)
        {
            if (IsMarketplacePlatform(label) != marketplace) continue;
            if (!IsPlatformAllowed(label)) continue;

            var items = source(day);
            if (items != null && items.Count > 0)
            {
                rows.AddRange(items.Select(item => BuildRow(
                    $"{label} {item.connectorIdx}",
                    item,
                    !isMultiDay,
                    showMerchantName: true)));
            }
            else
            {
                // Placeholder row with default "0" texts, so every allowed platform is listed even
                // without sales.
                rows.Add(new RevenueSourceRow { Name = key });
            }
        }
    }

    private static RevenueSourceRow BuildRow(string name, ReportDetailDateSource item, bool isDetailed,
        bool showMerchantName, bool isDirect = false, string? multiPaymentAmountsText = null) =>
        new RevenueSourceRow
        {
            Name = name,
            MultiPaymentAmountsText = multiPaymentAmountsText,
            MerchantName = (showMerchantName && isDetailed) ? item.merchantName : null,
            NetRevenueText = FormatNumber(item.tongDoanhThuRong),
            IsDetailed = isDetailed,
            RevenueBeforeCostText = FormatNumber(item.doanhThuTruocKm),
            CostText = $"{CalculateCostAndFormat(item.tongDoanhThuRong, item.doanhThuTruocKm)} / {FormatNumber(item.percentChiPhi)}%",
            IsHighCost = item.percentChiPhi != null && item.percentChiPhi >= 40,
            OrderCountText = FormatNumber(item.tongSoDon),
            HasExpenses = isDirect && isDetailed,
            ExpensesText = FormatNumber(item.tongExpenses)
        };

    /// <summary>
    /// Cost is the pre-discount revenue minus net revenue, e.g. 1,200,000 before and 1,000,000 net
    /// gives 200,000. A missing or zero side yields "0" rather than a negative or full-size cost.
    /// </summary>
    private static string CalculateCostAndFormat(decimal? tongDoanhThuRong, decimal? doanhThuTruocKm)
    {
        decimal beforeKm = doanhThuTruocKm ?? 0;
        decimal net = tongDoanhThuRong ?? 0;
        if (beforeKm == 0 || net == 0) return "0";
        return FormatNumber(beforeKm - net);
    }

    private static string GetRestoReportName(ReportDetailDateSource item)
    {
        // The cash flag takes precedence over whatever paymentMethod says.
        if (item.isCash == true) return " (tiền mặt)";
        return item.paymentMethod?.ToUpperInvariant() switch
        {
            "CASH" => " (tiền mặt)",
            "VNPAY" => " (VNPAY)",
            "ZALOPAY" => " (ZALOPAY)",
            "MOMO" => " (MoMo)",
            "CARD_SCANNING" => " (Quẹt thẻ Visa/Master)",
            "PAY_LATER" => " (Trả sau)",
            "GRAB_VOUCHER" => " (Voucher Grab)",
            "MULTIPLE_METHOD" => " (Thanh toán kết hợp)",
            _ => " (chuyển khoản/thẻ)"
        };
    }

    /// <summary>
    /// Expects a JSON object of method to amount, with amounts as numbers or invariant-culture
    /// strings. Returns null for blank input, malformed JSON, non-object roots, or when every entry
    /// is zero or unreadable.
    /// </summary>
    private static List<(string Method, decimal Amount)>? ParseMultiPaymentAmounts(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            var list = new List<(string, decimal)>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                decimal amount;
                if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDecimal(out var n))
                    amount = n;
                else if (prop.Value.ValueKind == JsonValueKind.String &&
                         decimal.TryParse(prop.Value.GetString(), NumberStyles.Number,
                             CultureInfo.InvariantCulture, out var s))
                    amount = s;
                else continue;
                // Zero entries are dropped so unused methods don't clutter the split text.
                if (amount != 0) list.Add((prop.Name, amount));
            }
            return list.Count > 0 ? list : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? GetMultiPaymentAmountsText(ReportDetailDateSource item)
    {
        // Only split payments get an itemised breakdown.
        if (!string.Equals(item.paymentMethod, "MULTIPLE_METHOD", StringComparison.OrdinalIgnoreCase))
            return null;
        var parts = ParseMultiPaymentAmounts(item.paymentMethodAmounts);
        if (parts == null) return null;
        // Produces e.g. "Tiền mặt 50,000 · … 30,000", keeping the JSON property order.
        return string.Join(" · ", parts.Select(p =>
        {
            string label;
            // Cash is matched by name before the enum parse, so it always gets its own label.
            if (string.Equals(p.Method, "CASH", StringComparison.OrdinalIgnoreCase))
                label = "Tiền mặt";
            else if (Enum.TryParse<RestoPaymentMethod>(p.Method, ignoreCase: true, out var pm))
                label = Helper.GetPaymentMethodBadge(false, pm).Item1;
            else
                label = Helper.GetPaymentMethodBadge(false, null).Item1;
            return $"{label} {FormatNumber(p.Amount)}";
        }));
    }
}
