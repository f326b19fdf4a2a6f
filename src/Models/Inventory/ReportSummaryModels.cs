/*
 * Deserialization models for a sales report summary. ReportSummaryResult is the root: it holds the
 * totals, the ReportSalesDto header, ReportSummaryItem entries with their InventorySummaryItem
 * messages, and a list of ReportImpactInventorySummary rows. Each of those rows is also a bindable
 * view model. The user types an actual quantity into ActualQuantityInput, and the row combines it
 * with the server's theoretical quantity and disposal fields to produce a difference, its text and
 * color, and a disposal cell label and tone. Every derived property is computed on read and never
 * cached, so setters must raise notifications for each one. Every class keeps unrecognized JSON
 * keys in ExtensionData.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Ralvelia.Utils;

namespace Ralvelia.Models.Inventory
{
    public class ReportImpactInventorySummary : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Uses nameof at every call site, so property names stay in step with renames and bindings
        /// are not silently broken.
        /// </summary>
        private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        [JsonPropertyName("inventoryId")]
        public int InventoryId { get; set; }

        [JsonPropertyName("inventoryName")]
        public string InventoryName { get; set; }

        [JsonPropertyName("beforeReducedInventoryQuantity")]
        public double BeforeReducedInventoryQuantity { get; set; }

        [JsonPropertyName("beforeReducedInventoryPrice")]
        public double BeforeReducedInventoryPrice { get; set; }

        [JsonPropertyName("reducedInventoryQuantity")]
        public double ReducedInventoryQuantity { get; set; }

        [JsonPropertyName("reducedInventoryPrice")]
        public double ReducedInventoryPrice { get; set; }

        [JsonPropertyName("reducedInventoryUnit")]
        public string ReducedInventoryUnit { get; set; }

        [JsonPropertyName("conversion")]
        public bool IsConversion { get; set; }

        [JsonPropertyName("cookConversion")]
        public bool IsCookConversion { get; set; }

        [JsonPropertyName("rawIngredient")]
        public bool IsRawIngredient { get; set; }

        [JsonPropertyName("afterReducedInventoryQuantityTheory")]
        public double AfterReducedInventoryQuantityTheory { get; set; }

        /// <summary>
        /// Typed as object, so System.Text.Json accepts any JSON value here (number, string, or
        /// explicit null) instead of failing on a type mismatch; non-null values arrive as
        /// JsonElement.
        /// </summary>
        [JsonPropertyName("afterReducedInventoryQuantityActual")]
        public object AfterReducedInventoryQuantityActual { get; set; }

        [JsonPropertyName("diffInventoryQuantityActual")]
        public double DiffInventoryQuantityActual { get; set; }

        // Nullable để deserialize được cả key VẮNG BẶT lẫn `null` tường minh trong JSON (BE reset giá trị cũ).

        private bool? _allowDiscardRedundantQuantity;
        [JsonPropertyName("allowDiscardRedundantQuantity")]
        public bool? AllowDiscardRedundantQuantity
        {
            get => _allowDiscardRedundantQuantity;
            set
            {
                // The equality guard suppresses notifications when a binding writes back the same
                // value, including null to null.
                if (_allowDiscardRedundantQuantity == value) return;
                _allowDiscardRedundantQuantity = value;
                NotifyDisposalChanged();
            }
        }

        private double? _disposeQuantity;
        [JsonPropertyName("disposeQuantity")]
        public double? DisposeQuantity
        {
            get => _disposeQuantity;
            set
            {
                if (_disposeQuantity == value) return;
                _disposeQuantity = value;
                NotifyDisposalChanged();
            }
        }

        [JsonPropertyName("disposeReasonType")]
        public string DisposeReasonType { get; set; }

        [JsonPropertyName("disposeReason")]
        public string DisposeReason { get; set; }

        /// <summary>
        /// Collects JSON keys that no property maps, so they survive a deserialize/serialize round
        /// trip.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }

        [JsonIgnore]
        private string _actualQuantityInput = "";

        [JsonIgnore]
        public string ActualQuantityInput
        {
            get => _actualQuantityInput;
            set
            {
                // The guard stops a two-way binding from re-raising every notification below when
                // it writes back unchanged text.
                if (_actualQuantityInput == value) return;
                _actualQuantityInput = value;
                // Ở chế độ hủy 1 phần, ô nhập là số THỰC TẾ SAU hủy → KHÔNG ghi đè BaseActualQuantity.
                if (DisposalMode != DisposalMode.Partial)
                    BaseActualQuantity = InventoryDisposal.ToNumber(value);

                // Raises change notifications for every property that reads the input text.
                // DisposalMode is not raised because it depends only on the two disposal fields.
                Notify(nameof(ActualQuantityInput));
                Notify(nameof(ComputedDiff));
                Notify(nameof(ComputedDiffDisplay));
                Notify(nameof(DiffColor));
                Notify(nameof(HasInputError));
                Notify(nameof(InputBorderBrush));
                Notify(nameof(IsDisposeOverActual));
                NotifyDisposalCell();
            }
        }

        /// <summary>
        /// Số THỰC TẾ nền. Ở chế độ hủy 1 phần,
        /// <see cref="ActualQuantityInput"/> là số THỰC TẾ SAU hủy nên KHÔNG ghi đè giá trị nền.
        /// </summary>
        [JsonIgnore]
        public double BaseActualQuantity { get; set; }

        /// <summary>3 mode: None / All ("Hủy hết") / Partial ("Hủy 1 phần: X").</summary>
        [JsonIgnore]
        public DisposalMode DisposalMode => InventoryDisposal.GetMode(AllowDiscardRedundantQuantity, DisposeQuantity);

        /// <summary>SL thực tế parse từ ô nhập.</summary>
        private double ActualQuantityValue => InventoryDisposal.ToNumber(_actualQuantityInput);

        /// <summary>SL hủy vượt SL thực tế.</summary>
        [JsonIgnore]
        public bool IsDisposeOverActual => InventoryDisposal.IsDisposeOverActual(ActualQuantityValue, AllowDiscardRedundantQuantity, DisposeQuantity);

        /// <summary>
        /// Partial mode formats DisposeQuantity with 2 decimals; a null value falls back to 0
        /// before formatting.
        /// </summary>
        [JsonIgnore]
        public string DisposalLabel => DisposalMode switch
        {
            DisposalMode.All => "Hủy hết",
            DisposalMode.Partial => "Hủy 1 phần: " + InventoryDisposal.FormatQtyText(DisposeQuantity.GetValueOrDefault(), 2),
            _ => "Không hủy",
        };

        /// <summary>
        /// An over-actual disposal forces the "all" tone whatever the mode is, so a None-mode row
        /// whose disposal exceeds the actual still gets the "all" colors.
        /// </summary>
        private string ToneKey =>
            IsDisposeOverActual ? "all" :
            DisposalMode switch
            {
                DisposalMode.All => "all",
                DisposalMode.Partial => "partial",
                _ => "none",
            };

        [JsonIgnore]
        public string DisposalForeground => ToneKey switch
        {
            "all" => "#C62828",
            "partial" => "#B45309",
            _ => "#6B7280",
        };

        [JsonIgnore]
        public string DisposalBackground => ToneKey switch
        {
            "all" => "#FDECEA",
            "partial" => "#FFF4E0",
            _ => "Transparent",
        };

        [JsonIgnore]
        public string DisposalBorderBrush => ToneKey switch
        {
            "all" => "#F3C1BC",
            "partial" => "#F2D3A0",
            _ => "#C4C8D2",
        };

        /// <summary>
        /// Dashed only for the plain no-disposal look. The over-actual case above is excluded so
        /// its strong tone is not drawn with a dashed border.
        /// </summary>
        [JsonIgnore]
        public bool IsDisposalDashed => DisposalMode == DisposalMode.None && !IsDisposeOverActual;

        /// <summary>
        /// Bold follows the mode alone, so an over-actual None row gets the "all" colors but is not
        /// bold.
        /// </summary>
        [JsonIgnore]
        public bool IsDisposalBold => DisposalMode != DisposalMode.None;

        /// <summary>
        /// Raises the six cell properties that derive from DisposalMode and ToneKey. Both
        /// notification paths share it so neither can miss one.
        /// </summary>
        private void NotifyDisposalCell()
        {
            Notify(nameof(DisposalLabel));
            Notify(nameof(DisposalForeground));
            Notify(nameof(DisposalBackground));
            Notify(nameof(DisposalBorderBrush));
            Notify(nameof(IsDisposalDashed));
            Notify(nameof(IsDisposalBold));
        }

        /// <summary>Notify all derived props AFTER allow/dispose changed.</summary>
        private void NotifyDisposalChanged()
        {
            // The two backing properties are raised first, followed by everything computed from
            // them. HasInputError and InputBorderBrush are left out because they read only the
            // input text.
            Notify(nameof(AllowDiscardRedundantQuantity));
            Notify(nameof(DisposeQuantity));
            Notify(nameof(DisposalMode));
            Notify(nameof(IsDisposeOverActual));
            Notify(nameof(ComputedDiff));
            Notify(nameof(ComputedDiffDisplay));
            Notify(nameof(DiffColor));
            NotifyDisposalCell();
        }

        /// <summary>
        /// Blank or whitespace input counts as "no input" rather than an error, so the border stays
        /// neutral on an empty cell.
        /// </summary>
        [JsonIgnore]
        public bool HasInputError => !string.IsNullOrWhiteSpace(_actualQuantityInput) && !IsValidInput(_actualQuantityInput);

        [JsonIgnore]
        public string InputBorderBrush => HasInputError ? "#C62828" : "#BDBDBD";

        /// <summary>
        /// Returns 0 for blank or unparsable input, so DiffColor treats those rows as non-negative.
        /// </summary>
        [JsonIgnore]
        public double ComputedDiff
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_actualQuantityInput)) return 0;
                // Commas become dots before an invariant-culture parse, so "12,5" parses as 12.5.
                // NumberStyles.Any can accept text that IsValidInput rejects, which is why
                // ComputedDiffDisplay checks HasInputError first.
                if (!double.TryParse(_actualQuantityInput.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var actual))
                    return 0;
                return InventoryDisposal.CalcDiffWithDisposal(actual, AfterReducedInventoryQuantityTheory, AllowDiscardRedundantQuantity, DisposeQuantity);
            }
        }

        [JsonIgnore]
        public string ComputedDiffDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_actualQuantityInput)) return "-";
                // Shows "?" whenever the regex check fails, even if the parse above produced a
                // number.
                if (HasInputError) return "?";
                var d = ComputedDiff;
                // Non-negative values get an explicit sign. For example, d = 1.5 gives "+1.50" and
                // d = -0.25 gives "-0.25"; N2 uses the current culture's separators.
                return d >= 0 ? $"+{d:N2}" : $"{d:N2}";
            }
        }

        [JsonIgnore]
        public string DiffColor => ComputedDiff >= 0 ? "#2E7D32" : "#C62828";

        /// <summary>
        /// Accepts an optional leading minus, digits, and an optional dot with digits, so "5.",
        /// ".5" and "-3" pass. A lone "-" or "." is rejected explicitly because the regex alone
        /// would accept it.
        /// </summary>
        private static bool IsValidInput(string v)
        {
            var cleaned = v.Replace(',', '.');
            return Regex.IsMatch(cleaned, @"^-?[0-9]*(\.[0-9]*)?$") && cleaned.Trim() != "-" && cleaned.Trim() != ".";
        }
    }

    /// <summary>
    /// Report header. The dates and CreatedAt are kept as raw strings, with no parsing or time-zone
    /// handling here.
    /// </summary>
    public class ReportSalesDto
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("userid")]
        public long UserId { get; set; }

        [JsonPropertyName("fromDate")]
        public string FromDate { get; set; }

        [JsonPropertyName("toDate")]
        public string ToDate { get; set; }

        [JsonPropertyName("status")]
        public string Status { get; set; }

        [JsonPropertyName("createdAt")]
        public string CreatedAt { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }
    }

    /// <summary>
    /// Root of the summary response. Lists and ReportSales stay null when their keys are absent, so
    /// callers must null-check before iterating.
    /// </summary>
    public class ReportSummaryResult
    {
        [JsonPropertyName("tongKmApMa")]
        public double TongKmApMa { get; set; }

        [JsonPropertyName("tongKmGiamGiaMon")]
        public double TongKmGiamGiaMon { get; set; }

        [JsonPropertyName("tongChiPhiKm")]
        public double TongChiPhiKm { get; set; }

        [JsonPropertyName("doanhThuTruocKm")]
        public double DoanhThuTruocKm { get; set; }

        [JsonPropertyName("doanhThuSauKm")]
        public double DoanhThuSauKm { get; set; }

        [JsonPropertyName("tongDoanhThuRong")]
        public double TongDoanhThuRong { get; set; }

        [JsonPropertyName("tongSoDon")]
        public double TongSoDon { get; set; }

        [JsonPropertyName("tongExpenses")]
        public double TongExpenses { get; set; }

        [JsonPropertyName("reportSales")]
        public ReportSalesDto ReportSales { get; set; }

        [JsonPropertyName("reportItems")]
        public List<ReportSummaryItem> ReportItems { get; set; }

        [JsonPropertyName("reportImpactInventorySummary")]
        public List<ReportImpactInventorySummary> ReportImpactInventorySummary { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }
    }

    /// <summary>
    /// One sold item with its count and the inventory messages attached to it.
    /// </summary>
    public class ReportSummaryItem
    {
        [JsonPropertyName("itemName")]
        public string ItemName { get; set; }

        [JsonPropertyName("sellCount")]
        public double SellCount { get; set; }

        [JsonPropertyName("inventorySummaryItem")]
        public InventorySummaryItem InventorySummaryItem { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }
    }

    public class InventorySummaryItem
    {
        [JsonPropertyName("messages")]
        public List<InventorySummaryMessage> Messages { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }
    }

    /// <summary>
    /// A single inventory-lookup message for an item, with separate error and warning texts.
    /// </summary>
    public class InventorySummaryMessage
    {
        [JsonPropertyName("possibleToFindInventory")]
        public bool PossibleToFindInventory { get; set; }

        [JsonPropertyName("errorMessage")]
        public string ErrorMessage { get; set; }

        [JsonPropertyName("warnMessage")]
        public string WarnMessage { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }
    }
}
