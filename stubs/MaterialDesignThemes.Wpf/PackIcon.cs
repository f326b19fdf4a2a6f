// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// An icon chosen by <see cref="Kind"/>. No icon artwork is shipped: it draws a symbol character
/// close to the icon's meaning, or else the first letter of its name, scaled to its size.
/// </summary>
public class PackIcon : Control
{
    private static readonly Dictionary<PackIconKind, string> Symbols = new()
    {
        [PackIconKind.AlertCircle] = "!", [PackIconKind.AlertOutline] = "⚠", [PackIconKind.Warning] = "⚠",
        [PackIconKind.ArrowDropUp] = "▴", [PackIconKind.ArrowDownCircleOutline] = "⇩",
        [PackIconKind.Bell] = "🔔", [PackIconKind.BellOutline] = "🔔",
        [PackIconKind.CheckCircle] = "✔", [PackIconKind.CheckCircleOutline] = "✔", [PackIconKind.CheckDecagram] = "✔",
        [PackIconKind.ChevronDown] = "˅", [PackIconKind.ChevronUp] = "˄", [PackIconKind.ChevronLeft] = "‹", [PackIconKind.ChevronRight] = "›",
        [PackIconKind.Close] = "✕", [PackIconKind.CloseCircleOutline] = "✕",
        [PackIconKind.DotsVertical] = "⋮", [PackIconKind.MenuVertical] = "⋮", [PackIconKind.Menu] = "≡", [PackIconKind.FormatListBulleted] = "☰",
        [PackIconKind.Filter] = "⏷", [PackIconKind.FilterOutline] = "⏷", [PackIconKind.FilterVariant] = "⏷", [PackIconKind.FilterOff] = "⏷",
        [PackIconKind.InformationCircle] = "ℹ",
        [PackIconKind.Magnify] = "⌕", [PackIconKind.MagnifyExpand] = "⌕",
        [PackIconKind.Minus] = "−", [PackIconKind.MinusCircleOutline] = "⊖",
        [PackIconKind.RadioboxBlank] = "○", [PackIconKind.RadioboxMarked] = "◉",
        [PackIconKind.Refresh] = "⟳", [PackIconKind.RefreshCircle] = "⟳", [PackIconKind.Reload] = "⟳", [PackIconKind.CachedRound] = "⟳",
        [PackIconKind.Loading] = "◌", [PackIconKind.LoaderVariant] = "◌",
        [PackIconKind.Star] = "★", [PackIconKind.StarHalfFull] = "⯪", [PackIconKind.StarOutline] = "☆",
        [PackIconKind.AttachMoney] = "$", [PackIconKind.Cash] = "$", [PackIconKind.CashClock] = "$",
        [PackIconKind.TimerOutline] = "⏱", [PackIconKind.History] = "↺",
    };

    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), (d, e) => ((PackIcon)d).UpdateSymbol()));

    private static readonly DependencyPropertyKey SymbolPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(Symbol), typeof(string), typeof(PackIcon), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty SymbolProperty = SymbolPropertyKey.DependencyProperty;

    static PackIcon()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(PackIcon), new FrameworkPropertyMetadata(typeof(PackIcon)));
    }

    public PackIcon() => UpdateSymbol();

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>The character drawn for <see cref="Kind"/>.</summary>
    public string Symbol => (string)GetValue(SymbolProperty);

    /// <summary>
    /// A kind missing from the table but defined in the enum shows the first letter of its name,
    /// and an undefined value shows nothing. The real PackIcon draws vector path data for every
    /// kind and exposes it as Data; this stub has no Data, and Symbol exists only here.
    /// </summary>
    private void UpdateSymbol()
    {
        var symbol = Symbols.TryGetValue(Kind, out var s) ? s
            : Enum.IsDefined(Kind) ? Kind.ToString()[..1]
            : string.Empty;
        SetValue(SymbolPropertyKey, symbol);
    }
}
