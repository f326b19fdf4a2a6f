/*
 * A contact record whose fields are all nullable, so any key missing from the payload stays null
 * after deserialization.
 */
using Ralvelia.Utils.JsonConverters;
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class ContactBook
    {
        public long? id { get; set; }
        public string? name { get; set; }
        public string? email { get; set; }
        public string? phone { get; set; }
        public string? address { get; set; }
        /// <summary>
        /// Coordinates go through StringToNullableDoubleConverter instead of default number
        /// handling.
        /// </summary>
        [JsonConverter(typeof(StringToNullableDoubleConverter))]
        public double? latitude { get; set; }
        [JsonConverter(typeof(StringToNullableDoubleConverter))]
        public double? longitude { get; set; }
        public string? contactType { get; set; }
    }
}
