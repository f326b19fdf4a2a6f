/*
 * Describes selectable report periods as days-ago offsets from today, and builds the lists of such
 * periods offered for two report kinds. Each option turns its offsets into an inclusive date range
 * that starts at midnight on the first day and ends at 23:59:59 on the last day. The factory
 * shares one helper that makes the single-day options for today and the six days before, then
 * appends multi-day ranges. Labels for older days are formatted from the current date when a list
 * is built, so they reflect the day of that call.
 */
using System.Globalization;

namespace Ralvelia.Models
{
    public class ReportTypeOption
    {
        public string Value { get; init; } = string.Empty;
        public string Label { get; init; } = string.Empty;
        /// <summary>
        /// A larger StartDaysAgo gives the earlier day; with 6 and 0 the range spans seven days
        /// ending today.
        /// </summary>
        public int StartDaysAgo { get; init; }
        public int EndDaysAgo { get; init; }

        /// <summary>
        /// Lower and upper estimate in minutes, defaulting to 1 and 2; the multi-day options set
        /// higher values.
        /// </summary>
        public int StartEstimateMinute { get; init; } = 1;
        public int EndEstimateMinute { get; init; } = 2;

        /// <summary>
        /// Calculate date range which shop will get data.
        /// Example: StartDaysAgo=6, EndDaysAgo=0 => last 7 days until today
        /// </summary>
        public (DateTime fromDate, DateTime toDate) GetDateRange()
        {
            // DateTime.Today is midnight on the local clock, so the range follows the machine's
            // time zone.
            var today = DateTime.Today;

            var startDate = today.AddDays(-StartDaysAgo);
            var endDate = today.AddDays(-EndDaysAgo);

            // Attach time so Query can filter inclusively.
            var fromDate = startDate;
            // The end moves to 23:59:59 of the last day; with EndDaysAgo=1 on day D, toDate is D-1
            // at 23:59:59 while fromDate stays at midnight.
            var toDate = endDate.AddHours(23).AddMinutes(59).AddSeconds(59);

            return (fromDate, toDate);
        }

        /// <summary>
        /// List and picker controls that call ToString display the label.
        /// </summary>
        public override string ToString() => Label;
    }

    public static class ReportTypeOptionFactory
    {
        /// <summary>
        /// Values of the fixed options; the options for two to six days ago use generated values
        /// instead.
        /// </summary>
        public const string TODAY = "TODAY";
        public const string YESTERDAY = "YESTERDAY";
        public const string LAST_7_DAYS = "LAST_7_DAYS";
        public const string LAST_30_DAYS = "LAST_30_DAYS";

        /// <summary>
        /// Returns the seven single-day options followed by 7-day and 30-day ranges; EndDaysAgo is
        /// left at 0, so both ranges end today.
        /// </summary>
        public static List<ReportTypeOption> BuildDoanhThuList()
        {
            var items = BuildSingleDayOptions();

            // StartDaysAgo 6 plus today makes seven days, matching the 7 in the label;
            // StartDaysAgo 29 below likewise gives 30 days.
            items.Add(new ReportTypeOption
            {
                Value = LAST_7_DAYS,
                Label = "Trong 7 ngày trước",
                StartDaysAgo = 6,
                StartEstimateMinute = 3,
                EndEstimateMinute = 7
            });
            items.Add(new ReportTypeOption
            {
                Value = LAST_30_DAYS,
                Label = "Trong 30 ngày trước",
                StartDaysAgo = 29,
                StartEstimateMinute = 20,
                EndEstimateMinute = 30
            });

            return items;
        }

        /// <summary>
        /// Same single-day options plus only the 7-day range, with the same estimate minutes as the
        /// other list.
        /// </summary>
        public static List<ReportTypeOption> BuildMonBanRaList()
        {
            var items = BuildSingleDayOptions();

            items.Add(new ReportTypeOption
            {
                Value = LAST_7_DAYS,
                Label = "Tổng 7 ngày trước",
                StartDaysAgo = 6,
                StartEstimateMinute = 3,
                EndEstimateMinute = 7
            });

            return items;
        }

        /// <summary>
        /// Builds a new list on each call, so callers can append to it without affecting lists
        /// returned earlier.
        /// </summary>
        private static List<ReportTypeOption> BuildSingleDayOptions()
        {
            var items = new List<ReportTypeOption>
            {
                new() { Value = TODAY, Label = "Hôm nay", StartDaysAgo = 0, EndDaysAgo = 0},
                new() { Value = YESTERDAY, Label = "Hôm qua", StartDaysAgo = 1, EndDaysAgo = 1}
            };

            // Adds one option per day from two to six days back, valued MINUS2_TODAY through
            // MINUS6_TODAY and labelled with that date as dd/MM/yyyy; the invariant culture keeps
            // the slashes whatever the current culture.
            for (int i = 2; i <= 6; i++)
            {
                items.Add(new ReportTypeOption
                {
                    Value = $"MINUS{i}_TODAY",
                    Label = DateTime.Today.AddDays(-i).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
                    StartDaysAgo = i,
                    EndDaysAgo = i
                });
            }

            return items;
        }
    }
}
