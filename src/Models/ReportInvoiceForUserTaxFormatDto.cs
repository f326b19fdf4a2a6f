/*
 * Holds an accountant email and start and end dates as strings, each defaulting to empty rather
 * than null.
 */
namespace Ralvelia.Models
{
    public class ReportInvoiceForUserTaxFormatDto
    {
        public string accountantEmail { get; set; } = string.Empty;
        public string startDate { get; set; } = string.Empty;
        public string endDate { get; set; } = string.Empty;
    }
}
