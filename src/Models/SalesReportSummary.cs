/*
 * Shapes a sales report summary: overall totals, the report record, per-item sell counts and
 * per-date details. Each date holds separate lists of the same per-source row type, one list per
 * channel, and any list may be null when absent. Totals and counts are nullable decimals, so a
 * missing figure differs from zero and must be handled before adding.
 */
using System.Text.Json;

namespace Ralvelia.Models
{
    public class SalesReportSummaryItem
    {
        public string? itemName { get; set; }
        /// <summary>
        /// Decimal rather than an integer type, so fractional quantities are kept.
        /// </summary>
        public decimal? sellCount { get; set; }
    }

    public class ReportDetailDateSource
    {
        public long? id { get; set; }
        public decimal? doanhThuTruocKm { get; set; }
        public decimal? doanhThuSauKm { get; set; }
        public decimal? percentChiPhi { get; set; }
        public decimal? tongDoanhThuRong { get; set; }
        public decimal? tongGiamThueNq204 { get; set; }
        public decimal? doanhThuTruocGiamThueNq204 { get; set; }
        public decimal? tongSoDon { get; set; }
        public string? connectorIdx { get; set; }
        public string? merchantName { get; set; }
        public bool? isCash { get; set; }
        public string? paymentMethod { get; set; }
        /// <summary>
        /// Per-method amounts arrive as one string rather than a structured map.
        /// </summary>
        public string? paymentMethodAmounts { get; set; }
        public decimal? tongExpenses { get; set; }
    }

    public class ReportDetailDate
    {
        public long? id { get; set; }
        /// <summary>
        /// Left as a raw JSON element, so it may be text or a number and must be checked before
        /// reading it as a date.
        /// </summary>
        public JsonElement? forDate { get; set; }
        public List<ReportDetailDateSource>? reportDetailDateGrabs { get; set; }
        public List<ReportDetailDateSource>? reportDetailDateSpfs { get; set; }
        public List<ReportDetailDateSource>? reportDetailDateKDeliverys { get; set; }
        public List<ReportDetailDateSource>? reportDetailDateBefoods { get; set; }
        public List<ReportDetailDateSource>? reportDetailDateRestos { get; set; }
        public List<ReportDetailDateSource>? reportDetailDateXanhs { get; set; }
        public List<ReportDetailDateSource>? reportDetailDateShopees { get; set; }
        public List<ReportDetailDateSource>? reportDetailDateTiktoks { get; set; }
    }

    public class SalesReportSummaryResult
    {
        public decimal? tongDoanhThuRong { get; set; }
        public decimal? tongSoDon { get; set; }
        public decimal? tongExpenses { get; set; }
        /// <summary>
        /// The multi-method payment total sits beside the other totals, and its record count is a
        /// long rather than a decimal.
        /// </summary>
        public decimal? totalPaymentByMultipleMethod { get; set; }
        public long? totalRecordsByMultipleMethod { get; set; }
        public ReportSales? reportSales { get; set; }
        public List<SalesReportSummaryItem>? reportItems { get; set; }
        public List<ReportDetailDate>? reportByDates { get; set; }
    }
}
