/*
 * Sends a report's start and end dates as strings, both empty by default.
 */
namespace Ralvelia.Models
{
    public class ReportSalesCreateRequest
    {
        public string fromDate { get; set; } = string.Empty;
        public string toDate { get; set; } = string.Empty;
    }
}
