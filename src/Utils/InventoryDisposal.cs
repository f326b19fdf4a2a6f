using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ralvelia.Utils
{
    /// <summary>
    /// Helper cho Dispose trong Inventory Check.
    /// </summary>
    public static class InventoryDisposal
    {
        public static class Reason
        {
            public const string DAMAGED = "DAMAGED";
            public const string EXPIRED = "EXPIRED";
            public const string SPOILED = "SPOILED";
            public const string LOST = "LOST";
            public const string DISCARD_REMAINING = "DISCARD_REMAINING";
            public const string OTHER = "OTHER";
        }

        public static readonly IReadOnlyList<(string Value, string Label)> ReasonOptions = new[]
        {
            (Reason.DAMAGED, "Hư hỏng / bể vỡ"),
            (Reason.EXPIRED, "Hết hạn sử dụng"),
            (Reason.SPOILED, "Ôi thiu / hỏng do bảo quản"),
            (Reason.LOST, "Thất thoát"),
            (Reason.DISCARD_REMAINING, "Xuất hủy số lượng dư"),
            (Reason.OTHER, "Khác")
        };

        public const int DisposeReasonMaxLength = 500;

        public static string GetReasonLabel(string value)
        {
            // An unknown value yields a default tuple whose Label is null, so the caller gets an
            // empty string.
            return ReasonOptions.FirstOrDefault(o => o.Value == value).Label ?? string.Empty;
        }

        public static DisposalMode GetMode(bool? allowDiscardRedundantQuantity, double? disposeQuantity)
        {
            if (allowDiscardRedundantQuantity == true) return DisposalMode.All;
            // A dispose quantity of exactly zero counts as no disposal, the same as null.
            if (disposeQuantity != null && disposeQuantity != 0) return DisposalMode.Partial;
            return DisposalMode.None;
        }

        public static double ToNumber(object? value)
        {
            if (value == null) return 0;
            if (value is double d) return d;
            // Commas become dots before parsing with the invariant culture, so "1,5" reads as 1.5;
            // text that does not parse yields 0.
            return double.TryParse(value.ToString()?.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        }

        public static double FormatQty(double value, int digits = 4)
        {
            return Math.Round(value, digits);
        }

        public static string FormatQtyText(double value, int digits = 4)
        {
            // The format keeps at most four decimals and drops trailing zeros, so 2.50000 prints
            // as "2.5".
            return FormatQty(value, digits).ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Đồng bộ business: chỉ cấm Dispose + Actual âm.
        /// Trường hợp Actual = 0 và Dispose có giá trị vẫn cho lưu như hiện tại.
        /// </summary>
        public static bool IsDisposeOverActual(double actual, bool? allowDiscardRedundantQuantity, double? disposeQuantity)
        {
            // Under the discard-extra flag the check never blocks saving.
            if (allowDiscardRedundantQuantity == true) return false;
            return disposeQuantity != null && disposeQuantity > 0 && actual < 0;
        }

        /// <summary>
        /// Tính diff có xét Dispose cho 1 dòng vật phẩm:
        /// - Không có lượng hủy → diff = Actual - Theoretical.
        /// - Có lượng hủy → diff = Actual - (Theoretical - lượng hủy).
        /// - Bật Allow dư: Actual coi là 0 trong diff, phần Actual dương được cộng vào lượng hủy.
        /// </summary>
        public static double CalcDiffWithDisposal(double actual, double theory, bool? allowDiscardRedundantQuantity, double? disposeQuantity)
        {
            var allowDiscardFlag = allowDiscardRedundantQuantity == true;
            // Discard quantity is the requested dispose amount plus, when the discard-extra flag
            // is on, any positive Actual. Example: actual 3, dispose 2, flag on gives 5.
            var discardQty = (disposeQuantity ?? 0) + (allowDiscardFlag && actual > 0 ? actual : 0);

            // Không có lượng hủy → diff như cũ.
            if (discardQty <= 0) return Math.Round(actual - theory, 4);

            // Có lượng hủy: trừ khỏi Theory; bật Allow dư thì bỏ qua Actual.
            return Math.Round((allowDiscardFlag ? 0 : actual) - (theory - discardQty), 4);
        }
    }
}
