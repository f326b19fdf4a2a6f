using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using Ralvelia.Models;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Components;

/// <summary>
/// 주방 주문 정렬 기준을 고르는, 한 줄짜리 드롭다운 버튼.
/// <para>
/// 버튼을 누르면 <c>Popup</c>(목록 패널)이 열리고, 항목을 고르면 팝업이 닫히며
/// <see cref="SelectCommand"/> 가 고른 Key 로 호출된다.
/// </para>
/// <para>
/// Value 는 정렬 기준 Key 중 하나. 기본 정렬(null)일 때는 <see cref="ButtonIconKind"/> 가
/// <c>FilterOutline</c>, 그 외 기준일 때는 <c>ArrowDropUp</c> 이 된다. <see cref="ActiveDotVisibility"/> 로
/// 정렬 기준 활성 여부(<see cref="IsCustomSort"/>)를 점으로 나타낸다.
/// </para>
/// </summary>
public partial class KitchenOrderSortButton : UserControl
{
    // ---- 팔레트 ----
    private static readonly Brush AccentBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x38, 0x38, 0xB0)));
    private static readonly Brush SubTextBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80)));
    private static readonly Brush BorderIdleBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)));
    /// <summary>
    /// Alpha 0x12 gives a faint tint of the accent color for the selected option's background.
    /// </summary>
    private static readonly Brush SelectedBgBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x12, 0x38, 0x38, 0xB0)));

    #region DependencyProperties

    /// <summary>드롭다운의 현재 정렬 기준 Key. null 또는 기본값 = 기본 정렬.</summary>
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(string), typeof(KitchenOrderSortButton),
        new PropertyMetadata(default(string), (d, _) => ((KitchenOrderSortButton)d).UpdateVisualState()));

    /// <summary>팝업에서 정렬 기준을 고르면 호출되는 커맨드. CommandParameter 로 고른 Key(기본 정렬이면 null)를 넘긴다.</summary>
    public static readonly DependencyProperty SelectCommandProperty = DependencyProperty.Register(
        nameof(SelectCommand), typeof(ICommand), typeof(KitchenOrderSortButton));

    /// <summary>아이콘 색.</summary>
    public static readonly DependencyProperty IconForegroundProperty = DependencyProperty.Register(
        nameof(IconForeground), typeof(Brush), typeof(KitchenOrderSortButton),
        new PropertyMetadata(Brushes.White));

    /// <summary>아이콘 버튼 기본 배경.</summary>
    public static readonly DependencyProperty ButtonBackgroundProperty = DependencyProperty.Register(
        nameof(ButtonBackground), typeof(Brush), typeof(KitchenOrderSortButton),
        new PropertyMetadata(Freeze(new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)))));

    /// <summary>아이콘 버튼 hover 배경.</summary>
    public static readonly DependencyProperty ButtonHoverBackgroundProperty = DependencyProperty.Register(
        nameof(ButtonHoverBackground), typeof(Brush), typeof(KitchenOrderSortButton),
        new PropertyMetadata(Freeze(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)))));

    /// <summary>버튼 높이 기본값.</summary>
    public static readonly DependencyProperty ButtonHeightProperty = DependencyProperty.Register(
        nameof(ButtonHeight), typeof(double), typeof(KitchenOrderSortButton), new PropertyMetadata(34.0));

    /// <summary>아이콘 Glyph 크기 기본값.</summary>
    public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(
        nameof(IconSize), typeof(double), typeof(KitchenOrderSortButton), new PropertyMetadata(20.0));

    /// <summary>
    /// This is a read-only property, so it can only be changed through this key inside the class.
    /// </summary>
    private static readonly DependencyPropertyKey ButtonIconKindPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(ButtonIconKind), typeof(PackIconKind), typeof(KitchenOrderSortButton),
        new PropertyMetadata(PackIconKind.FilterOutline));

    /// <summary>가운데 아이콘 종류. 기본 정렬이면 FilterOutline, 그 외 기준이면 ArrowDropUp.</summary>
    public static readonly DependencyProperty ButtonIconKindProperty = ButtonIconKindPropertyKey.DependencyProperty;

    /// <summary>
    /// This value is always set together with ButtonIconKind from the same custom flag.
    /// </summary>
    private static readonly DependencyPropertyKey ActiveDotVisibilityPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(ActiveDotVisibility), typeof(Visibility), typeof(KitchenOrderSortButton),
        new PropertyMetadata(Visibility.Collapsed));

    /// <summary>정렬 기준이 기본값이 아닐 때 보이는 점. ButtonIconKind 와 동기화된다.</summary>
    public static readonly DependencyProperty ActiveDotVisibilityProperty = ActiveDotVisibilityPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey LabelVisibilityPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(LabelVisibility), typeof(Visibility), typeof(KitchenOrderSortButton),
        new PropertyMetadata(Visibility.Collapsed));

    /// <summary>라벨 텍스트 표시 여부.</summary>
    public static readonly DependencyProperty LabelVisibilityProperty = LabelVisibilityPropertyKey.DependencyProperty;

    /// <summary>라벨 텍스트. 비어 있지 않으면 표시된다.</summary>
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(KitchenOrderSortButton),
        new PropertyMetadata(string.Empty, (d, _) =>
        {
            ((KitchenOrderSortButton)d).UpdateVisualState();
        }));

    /// <summary>안쪽 패딩.</summary>
    public static readonly DependencyProperty ButtonPaddingProperty = DependencyProperty.Register(
        nameof(ButtonPadding), typeof(Thickness), typeof(KitchenOrderSortButton),
        new PropertyMetadata(new Thickness(0)));

    /// <summary>모서리 둥근 정도 기본값.</summary>
    public static readonly DependencyProperty ButtonCornerRadiusProperty = DependencyProperty.Register(
        nameof(ButtonCornerRadius), typeof(CornerRadius), typeof(KitchenOrderSortButton),
        new PropertyMetadata(new CornerRadius(17)));

    /// <summary>버튼 기본 테두리 색.</summary>
    public static readonly DependencyProperty ButtonBorderBrushProperty = DependencyProperty.Register(
        nameof(ButtonBorderBrush), typeof(Brush), typeof(KitchenOrderSortButton),
        new PropertyMetadata(Brushes.Transparent));

    /// <summary>버튼 그림자 효과 (기본 없음).</summary>
    public static readonly DependencyProperty ButtonEffectProperty = DependencyProperty.Register(
        nameof(ButtonEffect), typeof(Effect), typeof(KitchenOrderSortButton));

    #endregion

    public KitchenOrderSortButton()
    {
        InitializeComponent();
        // This syncs the icon, dot and option highlights with the default Value. The property
        // callback does not fire for a value that never changes.
        UpdateVisualState();
    }

    #region 프로퍼티 래퍼

    public string? Value
    {
        get => (string?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public ICommand? SelectCommand
    {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    public Brush IconForeground
    {
        get => (Brush)GetValue(IconForegroundProperty);
        set => SetValue(IconForegroundProperty, value);
    }

    public Brush ButtonBackground
    {
        get => (Brush)GetValue(ButtonBackgroundProperty);
        set => SetValue(ButtonBackgroundProperty, value);
    }

    public Brush ButtonHoverBackground
    {
        get => (Brush)GetValue(ButtonHoverBackgroundProperty);
        set => SetValue(ButtonHoverBackgroundProperty, value);
    }

    public Brush ButtonBorderBrush
    {
        get => (Brush)GetValue(ButtonBorderBrushProperty);
        set => SetValue(ButtonBorderBrushProperty, value);
    }

    public double ButtonHeight
    {
        get => (double)GetValue(ButtonHeightProperty);
        set => SetValue(ButtonHeightProperty, value);
    }

    public Thickness ButtonPadding
    {
        get => (Thickness)GetValue(ButtonPaddingProperty);
        set => SetValue(ButtonPaddingProperty, value);
    }

    public CornerRadius ButtonCornerRadius
    {
        get => (CornerRadius)GetValue(ButtonCornerRadiusProperty);
        set => SetValue(ButtonCornerRadiusProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public Effect? ButtonEffect
    {
        get => (Effect?)GetValue(ButtonEffectProperty);
        set => SetValue(ButtonEffectProperty, value);
    }

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>가운데 아이콘 종류.</summary>
    public PackIconKind ButtonIconKind
    {
        get => (PackIconKind)GetValue(ButtonIconKindProperty);
    }

    /// <summary>정렬 기준 변경 표시(점) 표시 여부.</summary>
    public Visibility ActiveDotVisibility
    {
        get => (Visibility)GetValue(ActiveDotVisibilityProperty);
    }

    /// <summary>라벨 표시 여부.</summary>
    public Visibility LabelVisibility
    {
        get => (Visibility)GetValue(LabelVisibilityProperty);
    }

    /// <summary>현재 선택값이 정렬 기준 Key 인지 여부(기본 정렬이면 false).</summary>
    private bool IsCustomSort => MerchantOrderSortType.IsValid(Value);

    #endregion

    /// <summary>
    /// Value 에 따라 가운데 아이콘 / 점 / 라벨 표시 / 팝업 항목 상태를 맞춘다.
    /// <para>
    /// DependencyProperty changed 콜백에서 XAML 로드 전에 불릴 수 있으므로,
    /// 팝업 항목이 아직 연결되지 않았으면 항목 상태 갱신은 건너뛴다.
    /// </para>
    /// </summary>
    private void UpdateVisualState()
    {
        // 기본 정렬(null) 시 아이콘은 filter_outline, 그 외 기준일 때는 위 화살표(▲).
        bool custom = IsCustomSort;
        // These keys are read-only from outside, so only this method writes them, through the
        // private property keys.
        SetValue(ButtonIconKindPropertyKey, custom ? PackIconKind.ArrowDropUp : PackIconKind.FilterOutline);
        SetValue(ActiveDotVisibilityPropertyKey, custom ? Visibility.Visible : Visibility.Collapsed);
        // Null and an empty Label both hide the label.
        SetValue(LabelVisibilityPropertyKey, string.IsNullOrEmpty(Label) ? Visibility.Collapsed : Visibility.Visible);

        // Value and Label change callbacks can fire before InitializeComponent has connected the
        // popup items, so only the button-level state is set in that case. The constructor calls
        // this again after loading.
        if (DefaultOption is null) return;

        // Exactly one option is highlighted. Any valid key other than the default marks the
        // receive-time option as selected.
        ApplyOptionState(DefaultOption, DefaultOptionIcon, DefaultOptionRadio, !custom);
        ApplyOptionState(ReceiveTimeOption, ReceiveTimeOptionIcon, ReceiveTimeOptionRadio,
            custom);
    }

    private static void ApplyOptionState(
        Button option, PackIcon icon, PackIcon radio, bool selected)
    {
        option.BorderBrush = selected ? AccentBrush : BorderIdleBrush;
        option.Background = selected ? SelectedBgBrush : Brushes.Transparent;
        icon.Foreground = selected ? AccentBrush : SubTextBrush;
        radio.Foreground = selected ? AccentBrush : SubTextBrush;
        radio.Kind = selected ? PackIconKind.RadioboxMarked : PackIconKind.RadioboxBlank;
    }

    #region 라우팅 핸들러 (Popup 항목)

    private void Select(string? next)
    {
        // The popup is closed before the command runs, and it closes even when the choice is
        // unchanged or the command refuses to execute.
        SortPopup.IsOpen = false;   // 선택 즉시 팝업 닫기

        // 같은 항목을 다시 고른 건 변경이 없으므로 커맨드를 부르지 않는다.
        if (next == (IsCustomSort ? Value : null)) return;

        // The command is optional. CanExecute gets the same parameter as Execute: the chosen key,
        // or null for the default sort.
        if (SelectCommand is { } cmd && cmd.CanExecute(next))
            cmd.Execute(next);
    }

    private void DefaultOption_Click(object sender, RoutedEventArgs e) => Select(null);
    /// <summary>
    /// This key must be accepted by MerchantOrderSortType.IsValid. Otherwise the button would treat
    /// the chosen sort as the default one.
    /// </summary>
    private void ReceiveTimeOption_Click(object sender, RoutedEventArgs e) => Select("JALNORO_RECEIVE_TIME");

    /// <summary>
    /// 팝업이 열려 있는 동안 토글 버튼이 입력을 가로채지 않도록 히트테스트를 끈다.
    /// 팝업이 닫히면 Closed 에서 다시 켠다.
    /// </summary>
    private void SortPopup_Opened(object sender, EventArgs e) => SortToggle.IsHitTestVisible = false;

    /// <summary>
    /// Hit testing is restored on every close, including closes that happen without a selection.
    /// </summary>
    private void SortPopup_Closed(object sender, EventArgs e) => SortToggle.IsHitTestVisible = true;

    #endregion

    /// <summary>
    /// Frozen brushes can be shared across every instance and thread. This matters because these
    /// brushes are static and are also used as property defaults.
    /// </summary>
    private static Brush Freeze(SolidColorBrush brush)
    {
        brush.Freeze();
        return brush;
    }
}
