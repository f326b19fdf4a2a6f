/*
 * Builds the revenue report drawer's display state from the current report summary: formatted
 * totals, one card per day listing the revenue sources, and a list of merchant names.
 * OnSummaryChanged recomputes all of it, and it clears and refills both collections on every call.
 * Per-day rows come from BuildRows, which walks the Platforms table for delivery and marketplace
 * sources and then the direct-sale entries. Feature flags in FeatureState hide Shopee and TikTok
 * Shop. Direct-sale rows also decode split payment amounts from JSON and add back the NQ204 VAT
 * reduction before the cost is worked out.
 */
using Ralvelia.State;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace Ralvelia.ViewModels.DrawerViewModels
{
    public partial class BaoCaoDoanhThuVM : SalesReportVMBase
    {
        public const string ReportRevenueUrl = "https://store.example/dashboard/general-report/revenue/";

        protected override string DetailReportUrl => ReportRevenueUrl;

        [ObservableProperty]
        private string totalNetRevenueText = "0";

        [ObservableProperty]
        private string totalExpensesText = "0";

        [ObservableProperty]
        private bool isMerchantInfoVisible;

        [ObservableProperty]
        private bool hasVatReductionNq204;

        [ObservableProperty]
        private string vatReductionNq204Text = "0";

        [ObservableProperty]
        private string vatReductionNq204RevenueBeforeText = "0";

        public ObservableCollection<RevenueDayCard> DayCards { get; } = new();

        public ObservableCollection<MerchantNameInfoRow> MerchantNameInfos { get; } = new();

        public BaoCaoDoanhThuVM() : base(ReportTypeOptionFactory.BuildDoanhThuList())
        {
            // Fills the display from whatever Report holds during construction, so the bound
            // properties never start stale; Report itself is dereferenced without a null check and
            // must already be set.
            OnSummaryChanged();
        }

        protected override Task<bool> SendReportEmailApiAsync(ReportSales reportSales)
            => ReportService.SendRevenueReportEmailAsync(reportSales);

        [RelayCommand]
        private void ShowMerchantInfo()
        {
            IsMerchantInfoVisible = true;
        }

        [RelayCommand]
        private void HideMerchantInfo()
        {
            IsMerchantInfoVisible = false;
        }

        protected override void OnSummaryChanged()
        {
            var summary = Report.ReportSalesSummary;
            TotalNetRevenueText = FormatNumber(summary?.tongDoanhThuRong);
            TotalExpensesText = FormatNumber(summary?.tongExpenses);
            // The header NQ204 figures flatten the direct-sale entries of every day, so a
            // three-day report sums all three days, while the per-day rows below cover one day
            // each.
            var (vatReductionNq204Total, vatReductionNq204RevenueBefore) =
                SumVatReductionNq204((summary?.reportByDates ?? new List<ReportDetailDate>())
                    .SelectMany(d => d.reportDetailDateRestos ?? new List<ReportDetailDateSource>()));
            // The header block is shown only for a strictly positive total, so zero or a net
            // negative sum hides it.
            HasVatReductionNq204 = vatReductionNq204Total > 0;
            VatReductionNq204Text = FormatRounded(vatReductionNq204Total);
            VatReductionNq204RevenueBeforeText = FormatRounded(vatReductionNq204RevenueBefore);

            // Clearing comes before the empty check, so a summary with no days leaves both lists
            // empty instead of keeping the previous report's rows.
            DayCards.Clear();
            MerchantNameInfos.Clear();

            var days = summary?.reportByDates;
            if (days == null || days.Count == 0) return;
            // With more than one day, rows are compact and hide merchant names, so each card gets
            // a button that opens the separate merchant list instead.
            var isMultiDay = days.Count > 1;

            foreach (var day in days)
            {
                DayCards.Add(new RevenueDayCard
                {
                    Title = $"Ngày {FormatDay(ReportService.ParseJsonDate(day.forDate))}",
                    ShowMerchantInfoButton = isMultiDay,
                    Rows = BuildRows(day, isMultiDay)
                });
            }

            // Merchant names are taken only from the first day's connectors, on the assumption
            // that every day lists the same connectors.
            foreach (var (label, _, getter) in Platforms)
            {
                if (!IsPlatformAllowed(label)) continue;
                foreach (var item in getter(days[0]) ?? new List<ReportDetailDateSource>())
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
        /// Each entry pairs a display label with the placeholder row name used when that platform
        /// has no data and with the accessor for that platform's per-day list.
        /// </summary>
        private static readonly (string Label, string EmptyName, Func<ReportDetailDate, List<ReportDetailDateSource>?> GetLegacy)[] Platforms =
        {
            ("GrabFood",   "GrabFood 1",   d => d.reportDetailDateGrabs),
            ("SPFood",     "SPFood 1",     d => d.reportDetailDateSpfs),
            ("KDelivery",  "KDelivery 1",  d => d.reportDetailDateKDeliverys),
            ("BeFood",     "Befood 1",     d => d.reportDetailDateBefoods),
            ("Xanh Ngon",  "Xanh Ngon 1",  d => d.reportDetailDateXanhs),
            ("Shopee",     "Shopee 1",     d => d.reportDetailDateShopees),
            ("TikTok Shop","TikTok Shop 1",d => d.reportDetailDateTiktoks)
        };

        /// <summary>
        /// Splits Platforms into the delivery group and the e-commerce group that BuildRows renders
        /// under separate headers.
        /// </summary>
        private static bool IsMarketplacePlatform(string label)
            => label is "Shopee" or "TikTok Shop";

        private static bool IsPlatformAllowed(string label)
        {
            return label switch
            {
                "Shopee" => FeatureState.Instance.AllowShopeeFeature,
                "TikTok Shop" => FeatureState.Instance.AllowTiktokShopFeature,
                _ => true,
            };
        }

        private static List<RevenueSourceRow> BuildRows(ReportDetailDate day, bool isMultiDay)
        {
            var rows = new List<RevenueSourceRow>();
            rows.Add(RevenueSourceRow.GroupLabel("Nền tảng đặt món"));
            AddPlatformRows(rows, day, isMultiDay, marketplace: false);

            // The e-commerce header appears if either marketplace is enabled; AddPlatformRows
            // still skips whichever one is disabled.
            if (FeatureState.Instance.AllowShopeeFeature || FeatureState.Instance.AllowTiktokShopFeature)
            {
                rows.Add(RevenueSourceRow.GroupLabel("Thương mại điện tử"));
                AddPlatformRows(rows, day, isMultiDay, marketplace: true);
            }

            rows.Add(RevenueSourceRow.GroupLabel("Bán trực tiếp"));
            var restos = day.reportDetailDateRestos;
            // A null direct-sale list adds no row under its header, while an empty list adds a
            // single placeholder row.
            if (restos != null && restos.Count > 0)
            {
                rows.AddRange(restos.Select(item => BuildRow(
                        "Trực tiếp" + GetRestoReportName(item),
                        item,
                        isDetailed: !isMultiDay,
                        showMerchantName: false,
                        showExpenses: true,
                        multiPaymentAmountsText: GetMultiPaymentAmountsText(item),
                        isResto: true)));
            }
            else if (restos != null)
            {
                rows.Add(new RevenueSourceRow { Name = "Trực tiếp" });
            }

            // In multi-day mode, rows are not detailed and carry no VAT detail, so one summary row
            // per day carries that day's NQ204 totals instead, and only when they are positive.
            if (isMultiDay)
            {
                var (total, before) = SumVatReductionNq204(restos ?? new List<ReportDetailDateSource>());
                if (total > 0)
                {
                    rows.Add(new RevenueSourceRow
                    {
                        IsVatReductionNq204Day = true,
                        HasVatReductionNq204 = true,
                        VatReductionNq204Text = FormatRounded(total),
                        VatReductionNq204RevenueBeforeText = FormatRounded(before)
                    });
                }
            }

            return rows;
        }

        private static (decimal Total, decimal RevenueBefore) SumVatReductionNq204(
            IEnumerable<ReportDetailDateSource> restos)
        {
            decimal total = 0;
            decimal before = 0;
            foreach (var item in restos)
            {
                total += item.tongGiamThueNq204 ?? 0;
                // When the pre-reduction revenue is missing, the net revenue stands in: an entry
                // with null pre-reduction and net revenue 200000 adds 200000, and an entry with
                // both null adds 0.
                before += item.doanhThuTruocGiamThueNq204 ?? (item.tongDoanhThuRong ?? 0);
            }
            return (total, before);
        }

        /// <summary>
        /// Rounds half away from zero before formatting, so 1234.5 becomes 1235 and -1234.5 becomes
        /// -1235.
        /// </summary>
        private static string FormatRounded(decimal value)
        {
            return FormatNumber(Math.Round(value, MidpointRounding.AwayFromZero));
        }

        private static void AddPlatformRows(List<RevenueSourceRow> rows, ReportDetailDate day, bool isMultiDay, bool marketplace)
        {
            foreach (var (label, emptyName, getter) in Platforms)
            {
                // Each call renders only one group, so the two calls together cover every platform
                // exactly once.
                if (IsMarketplacePlatform(label) != marketplace) continue;
                if (!IsPlatformAllowed(label)) continue;
                var items = getter(day);
                // A platform with entries gets one row per connector, named by label and connector
                // index; a platform with none gets its placeholder name.
                if (items != null && items.Count > 0)
                    rows.AddRange(items.Select(item => BuildRow($"{label} {item.connectorIdx}", item, isDetailed: !isMultiDay, showMerchantName: true)));
                else
                    rows.Add(new RevenueSourceRow { Name = emptyName });
            }
        }

        private static RevenueSourceRow BuildRow(string name, ReportDetailDateSource item, bool isDetailed, bool showMerchantName, bool showExpenses = false, string? multiPaymentAmountsText = null, bool isResto = false)
        {
            // Doanh thu gốc của sổ thu ngân được lưu dưới dạng "doanh thu thực nhận sau thuế"
            // (VAT đã bị trừ trong DB) — cộng lại giá trị VAT đã giảm theo NQ204 để hiển thị
            // doanh thu trước giảm theo web, tránh nhánh âm không-hợp-lệ trong CalculateCostAndFormat.
            // Chỉ áp dụng cho business-report (resto); marketplace (Shopee/TikTok/...) không có field này.
            decimal vatReductionNq204 = isResto ? (item.tongGiamThueNq204 ?? 0) : 0;
            // Adds the reduction back onto net revenue: net 90000 plus reduction 10000 gives gross
            // 100000, and with pre-promotion revenue 120000 the cost shown is 20000. Non-resto
            // rows add 0, and a null net revenue leaves gross null.
            var gross = item.tongDoanhThuRong.HasValue ? item.tongDoanhThuRong.Value + vatReductionNq204 : (decimal?)null;
            return new RevenueSourceRow
            {
                Name = name,
                MultiPaymentAmountsText = multiPaymentAmountsText,
                MerchantName = showMerchantName && isDetailed ? item.merchantName : null,
                NetRevenueText = FormatNumber(item.tongDoanhThuRong),
                IsDetailed = isDetailed,
                RevenueBeforeCostText = FormatNumber(item.doanhThuTruocKm),
                CostText = $"{CalculateCostAndFormat(gross, item.doanhThuTruocKm)} / {FormatNumber(item.percentChiPhi)}%",
                IsHighCost = item.percentChiPhi >= 40,
                OrderCountText = FormatNumber(item.tongSoDon),
                HasExpenses = showExpenses && isDetailed,
                ExpensesText = FormatNumber(item.tongExpenses),
                HasVatReductionNq204 = vatReductionNq204 > 0,
                VatReductionNq204Text = FormatRounded(vatReductionNq204),
                VatReductionNq204RevenueBeforeText = FormatRounded(item.doanhThuTruocGiamThueNq204
                    ?? item.tongDoanhThuRong ?? 0)
            };
        }

        /// <summary>
        /// Cost is the pre-promotion revenue minus the gross revenue. Either value being null or
        /// zero yields "0" rather than a misleading difference. A gross larger than the
        /// pre-promotion revenue still gives a negative result.
        /// </summary>
        private static string CalculateCostAndFormat(decimal? tongDoanhThuRong, decimal? doanhThuTruocKm)
        {
            if (doanhThuTruocKm == null || doanhThuTruocKm == 0) return "0";
            if (tongDoanhThuRong == null || tongDoanhThuRong == 0) return "0";

            decimal cost = doanhThuTruocKm.Value - tongDoanhThuRong.Value;
            return FormatNumber(cost);
        }

        private static string GetRestoReportName(ReportDetailDateSource item)
        {
            // The cash flag wins over any paymentMethod value.
            if (item.isCash == true)
            {
                return " (tiền mặt)";
            }

            // The match ignores case, and a null or unrecognised method falls to the bank transfer
            // or card suffix.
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
        /// Turns a JSON object of method to amount into a list, keeping property order.
        /// {"CASH":50000,"MOMO":"30000","X":true,"VNPAY":0} gives CASH 50000 and MOMO 30000:
        /// strings parse with invariant culture, other kinds are skipped, and zeros are dropped.
        /// </summary>
        private static List<(string Method, decimal Amount)>? ParseMultiPaymentAmounts(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            try
            {
                using var doc = JsonDocument.Parse(raw);
                // Arrays or scalars at the root are treated as having no breakdown.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

                var list = new List<(string, decimal)>();
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    decimal value;
                    if (prop.Value.ValueKind == JsonValueKind.Number && prop.Value.TryGetDecimal(out var n))
                        value = n;
                    else if (prop.Value.ValueKind == JsonValueKind.String &&
                             decimal.TryParse(prop.Value.GetString(), System.Globalization.NumberStyles.Number,
                                 System.Globalization.CultureInfo.InvariantCulture, out var s))
                        value = s;
                    else continue;

                    if (value != 0) list.Add((prop.Name, value));
                }
                // An empty result becomes null, so callers have only one case that means no
                // breakdown.
                return list.Count > 0 ? list : null;
            }
            catch (JsonException)
            {
                // Only malformed JSON is absorbed here; any other exception still propagates.
                return null;
            }
        }

        private static string? GetMultiPaymentAmountsText(ReportDetailDateSource item)
        {
            // Only split payments carry a breakdown; other methods return null, and the row shows
            // no breakdown text.
            if (!string.Equals(item.paymentMethod, "MULTIPLE_METHOD", StringComparison.OrdinalIgnoreCase))
                return null;

            var methods = ParseMultiPaymentAmounts(item.paymentMethodAmounts);
            if (methods == null) return null;

            return string.Join(" · ", methods.Select(m =>
            {
                string label;
                // CASH gets a fixed label. Names matching RestoPaymentMethod, in any case, use its
                // badge label, and unknown names use the badge for no method, so no entry is
                // dropped.
                if (string.Equals(m.Method, "CASH", StringComparison.OrdinalIgnoreCase))
                    label = "Tiền mặt";
                else if (Enum.TryParse<Models.Enum.RestoPaymentMethod>(m.Method, true, out var pm))
                    label = Helper.GetPaymentMethodBadge(isCash: false, pm).Label;
                else
                    label = Helper.GetPaymentMethodBadge(isCash: false, null).Label;
                return $"{label} {FormatNumber(m.Amount)}";
            }));
        }
    }
}
