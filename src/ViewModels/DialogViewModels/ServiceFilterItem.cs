using Ralvelia.Models.Enum;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using Ralvelia.Models;

namespace Ralvelia.ViewModels.DialogViewModels
{
    /// <summary>One row in the Gộp Đơn multi-select filter pane.</summary>
    public partial class ServiceFilterItem : ObservableObject
    {
        /// <summary>
        /// The service name shown in the filter pane.
        /// </summary>
        public string ServiceType { get; set; } = "";
        [ObservableProperty] private bool _isSelected;
        /// <summary>
        /// Not observable, so a later change to the count does not refresh a bound view.
        /// </summary>
        public int OrderCount { get; set; }
    }

    /// <summary>
    /// The multi-payment (ĐA HÌNH THỨC) method catalogue — one source of truth
    /// for the method tiles and the hóa-đơn breakdown.
    /// </summary>
    public static class MultiPaymentMethodConfig
    {
        /// <summary>A batch of one method is what the single-method path is for.</summary>
        public const int MinMethods = 2;

        /// <summary>
        /// The displayed method catalogue — label, colour and logo or icon
        /// for each method.
        /// </summary>
        public static readonly IReadOnlyList<Meta> Methods = new[]
        {
            new Meta(RestoPaymentMethod.CASH, "Tiền mặt",
                "#1E8A4A", null, "Cash"),                    // emerald  tiền mặt
            new Meta(RestoPaymentMethod.TRANSFER, "Chuyển khoản",
                "#0E7C86", null, "BankOutline"),             // teal     chuyển khoản
            new Meta(RestoPaymentMethod.CARD_SCANNING, "Quẹt thẻ",
                "#1565C0", "pack://application:,,,/Assets/Images/card-logo.png", null),  // blue card image
            new Meta(RestoPaymentMethod.MOMO, "Ví MoMo",
                "#AE2D68", "pack://application:,,,/Assets/Images/momo-logo.png", null),  // momo magenta + logo image
            new Meta(RestoPaymentMethod.GRAB_VOUCHER, "Voucher Grab",
                "#00A048", null, "TicketPercent"),           // grab green voucher
            new Meta(RestoPaymentMethod.PAY_LATER, "Trả sau",
                "#B8720A", null, "CashClock")                // ochre    công nợ
        };

        /// <summary>
        /// Methods selectable for editing — <see cref="Methods"/> without PAY_LATER.
        /// </summary>
        public static readonly IReadOnlyList<Meta> MethodsForEdit =
            Methods.Where(m => m.Method != RestoPaymentMethod.PAY_LATER).ToList();

        /// <summary>
        /// Case-insensitive metadata lookup by the persisted method name, which
        /// is the enum member name.
        /// </summary>
        public static Meta? Find(string method) =>
            Methods.FirstOrDefault(m =>
                string.Equals(m.Method.ToString(), method,
                              StringComparison.OrdinalIgnoreCase));

        /// <summary>Culture used for amount formatting (comma thousand separators).</summary>
        private static readonly System.Globalization.CultureInfo AmountCulture =
            System.Globalization.CultureInfo.GetCultureInfo("en-US");

        /// <summary>Integer VND amount with standard thousand separators.</summary>
        public static string FormatAmount(double value) =>
            ((long)System.Math.Round(value)).ToString("N0", AmountCulture);

        /// <summary>
        /// Parses the typed amount, stripping the thousand separators the field
        /// itself inserted while typing. Anything unparseable is 0.
        /// </summary>
        public static long ParseAmount(string? text)
        {
            // Keeps only ASCII digits, so the commas that FormatAmount inserts, spaces, minus
            // signs and decimal points are all dropped. For example, "1,250,000" becomes 1250000
            // and "-5" becomes 5.
            string digits = new((text ?? string.Empty)
                .Where(char.IsAsciiDigit).ToArray());

            // An empty digit string, or one too long to fit in a long, yields 0, which the tile
            // treats as no amount entered.
            return digits.Length > 0
                && long.TryParse(digits,
                                 System.Globalization.NumberStyles.None,
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 out long value)
                ? value
                : 0;
        }

        /// <summary>"#0E7C86" + "14" → "#140E7C86". Turns a solid colour into its soft fill.</summary>
        public static string WithAlpha(string hex, string alpha) =>
            "#" + alpha + hex.TrimStart('#');

        /// <summary>
        /// Immutable display metadata for one payment method.
        /// Color       = solid #RRGGBB colour of the method.
        /// ImageSource = pack URI of a logo image, or null.
        /// IconKind    = Material Design icon name, or null.
        /// </summary>
        public sealed record Meta(
            RestoPaymentMethod Method, string  Label, string Color,
            string? ImageSource = null, string? IconKind = null);
    }

    /// <summary>
    /// One row of the compiled hóa-đơn breakdown.
    ///
    /// <see cref="Color"/> is the solid method colour; <see cref="SoftColor"/>
    /// and <see cref="BorderColor"/> are that same colour at low opacity. All
    /// derive from <see cref="MultiPaymentMethodConfig"/>.
    /// </summary>
    public sealed record MultiPaymentBreakdownItem(
        string Label, string AmountDisplay, string Color = MultiPaymentBreakdownItem.FallbackColor)
    {
        /// <summary>Used for methods not found in the catalogue.</summary>
        private const string FallbackColor = "#6B7080";

        /// <summary>Fill tint for the chip — the solid <see cref="Color"/> at ~8% opacity.</summary>
        public string SoftColor => MultiPaymentMethodConfig.WithAlpha(Color, "14");

        /// <summary>Hairline border around the chip — the solid <see cref="Color"/> at ~25% opacity.</summary>
        public string BorderColor => MultiPaymentMethodConfig.WithAlpha(Color, "40");

        /// <summary>
        /// A null sequence yields no rows. The result is lazy, so Find runs again on every
        /// enumeration.
        /// </summary>
        public static IEnumerable<MultiPaymentBreakdownItem> From(
            IEnumerable<MerchantOrderPaymentMethod> lines) =>
            (lines ?? Array.Empty<MerchantOrderPaymentMethod>())
                .Select(line =>
                {
                    // Returns null for a method name outside the catalogue, such as an unknown or
                    // null name.
                    MultiPaymentMethodConfig.Meta? meta =
                        MultiPaymentMethodConfig.Find(line.paymentMethod);

                    // An unknown method keeps its raw name as the label, or an empty string if the
                    // name is null, and is drawn in the grey fallback colour.
                    return new MultiPaymentBreakdownItem(
                        Label: meta?.Label ?? line.paymentMethod ?? string.Empty,
                        AmountDisplay: MultiPaymentMethodConfig.FormatAmount(line.amount),
                        Color: meta?.Color ?? FallbackColor);
                });
    }

    /// <summary>
    /// One method tile in the payment-method picker.
    ///
    /// Holds its own selection number, amount and edit state; the actions are
    /// forwarded to the owning panel.
    /// </summary>
    public sealed partial class MultiPaymentMethodItemVM : ObservableObject
    {
        /// <summary>
        /// Every command forwards to this panel, which owns numbering, suggestions and edit state
        /// across tiles.
        /// </summary>
        private readonly MultiPaymentMethodPanelVM _owner;

        public MultiPaymentMethodConfig.Meta Meta { get; }
        public RestoPaymentMethod Method => Meta.Method;
        public string Label => Meta.Label;
        public string Color => Meta.Color;
        /// <summary>
        /// The same tint as the breakdown chip: alpha 0x14 is 20/255, about 8%.
        /// </summary>
        public string SoftColor => MultiPaymentMethodConfig.WithAlpha(Meta.Color, "14");
        /// <summary>Logo image for the slot tile (null = no image, colour only).</summary>
        public string? ImageSource => Meta.ImageSource;
        /// <summary>Material icon name for the slot tile (null = no icon).</summary>
        public string? IconKind => Meta.IconKind;
        public bool HasImage => !string.IsNullOrEmpty(ImageSource);
        /// <summary>
        /// An image takes precedence: a method with both a logo and an icon name shows only the
        /// logo. A method with neither is drawn in its colour alone.
        /// </summary>
        public bool HasIcon  => !HasImage && !string.IsNullOrEmpty(IconKind);

        /// <summary>The tile's selection number — 1, 2, 3 …, or 0 when not selected.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSelected), nameof(OrderText))]
        private int _order;

        /// <summary>
        /// Derived from Order, so a tile is selected exactly when its number is positive. Order
        /// change notifications refresh it.
        /// </summary>
        public bool IsSelected => Order > 0;

        /// <summary>
        /// The number the cashier sees, as text. Empty when unselected rather
        /// than "0".
        /// </summary>
        public string OrderText => Order > 0
            ? Order.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;

        /// <summary>Amount collected by this method, in whole VND (0 = not yet entered).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AmountDisplay), nameof(IsAmountEmpty))]
        private long _amount;

        /// <summary>The tile's own formatted money text — replaces a value converter.</summary>
        public string AmountDisplay => MultiPaymentMethodConfig.FormatAmount(Amount);

        /// <summary>True while no amount has been entered.</summary>
        public bool IsAmountEmpty => Amount <= 0;

        /// <summary>True while the amount field is open for editing.</summary>
        [ObservableProperty] private bool _isEditing;

        /// <summary>Raw text in the amount field while it is open.</summary>
        [ObservableProperty] private string _draft = string.Empty;

        /// <summary>
        /// The remaining amount suggested for this tile, set by the panel.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSuggestion), nameof(SuggestionDisplay))]
        private long _suggestion;

        /// <summary>
        /// A zero or negative suggestion hides the hint.
        /// </summary>
        public bool HasSuggestion => Suggestion > 0;

        /// <summary>
        /// The suggested value as displayed on the tile, labelled as the money
        /// still to collect.
        /// </summary>
        public string SuggestionDisplay =>
            "Số còn lại: " + MultiPaymentMethodConfig.FormatAmount(Suggestion);

        public MultiPaymentMethodItemVM(MultiPaymentMethodPanelVM owner,
                                        MultiPaymentMethodConfig.Meta meta)
        {
            _owner = owner;
            Meta = meta;
        }

        [RelayCommand] private void Toggle() => _owner.ToggleMethod(this);
        [RelayCommand] private void Edit()   => _owner.StartEdit(this);

        [RelayCommand]
        private void Commit()
        {
            // The draft is parsed here, so any text the cashier leaves in the field reaches the
            // panel as a whole-VND long, with 0 when nothing can be parsed.
            _owner.CommitEdit(this,
                MultiPaymentMethodConfig.ParseAmount(Draft));
        }

        [RelayCommand] private void Cancel() => _owner.CancelEdit();

        /// <summary>
        /// Copies the panel's suggestion into this tile's editable field, so the
        /// cashier does not have to retype it.
        /// </summary>
        [RelayCommand]
        private void UseSuggestion()
        {
            // Written as plain digits with no separators. ParseAmount reads the value back
            // unchanged on commit.
            Draft = Suggestion.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
