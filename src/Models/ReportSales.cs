/*
 * Represents a sales report record whose dates and status stay as raw JSON elements, so the status
 * may arrive as text or as a number; two computed properties read that status.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class ReportSales
    {
        public long? id { get; set; }
        public long? userid { get; set; }
        public JsonElement? fromDate { get; set; }
        public JsonElement? toDate { get; set; }
        public JsonElement? status { get; set; }
        public JsonElement? createdAt { get; set; }

        /// <summary>
        /// True for the string COMPLETED in any letter case, or for the number 2; a null status,
        /// any other JSON kind, or a number that does not fit an int gives false.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                if (status is not { } statusValue)
                {
                    return false;
                }

                if (statusValue.ValueKind == JsonValueKind.String)
                {
                    return string.Equals(statusValue.GetString(), "COMPLETED", StringComparison.OrdinalIgnoreCase);
                }

                return statusValue.ValueKind == JsonValueKind.Number
                    && statusValue.TryGetInt32(out var numericValue)
                    && numericValue == 2;
            }
        }

        /// <summary>
        /// True when status is present and holds any JSON value other than null or undefined,
        /// including an empty string or zero.
        /// </summary>
        public bool HasStatus
        {
            get
            {
                return status is { } statusValue
                    && statusValue.ValueKind is not JsonValueKind.Undefined
                    && statusValue.ValueKind is not JsonValueKind.Null;
            }
        }
    }
}
