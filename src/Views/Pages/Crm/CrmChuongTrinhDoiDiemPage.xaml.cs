/*
 * A page that shows a grid of cards and a side drawer holding an editor form. The constructor
 * creates the view model from the CRM service and makes it the DataContext. On each resize the
 * page recomputes the card column count and caps the drawer width. When the view model's
 * IsEditorOpen becomes true, the drawer gets its form, created on first use, and plays a
 * slide-and-fade entrance. OnNavigatedTo only forwards to the view model.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels.Crm;
using Ralvelia.Views.Components.Crm;

namespace Ralvelia.Views.Pages.Crm;

/// <summary>
/// Lớp 1 – chương trình đổi điểm. Lưới thẻ; editor mở dạng drawer trượt ngang.
/// </summary>
public partial class CrmChuongTrinhDoiDiemPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Chương trình đổi điểm";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    private readonly CrmChuongTrinhDoiDiemPageVM _viewModel;

    private const double CardMinWidth = 340;
    private const double CardGap = 16;
    private const double DrawerWidth = 520;

    /// <summary>DP số cột thẻ, cập nhật theo độ rộng trang.</summary>
    public static readonly DependencyProperty CardColumnsProperty =
        DependencyProperty.Register(nameof(CardColumns), typeof(int), typeof(CrmChuongTrinhDoiDiemPage), new PropertyMetadata(2));

    /// <summary>
    /// Stays at the default of 2 until the first SizeChanged sets it.
    /// </summary>
    public int CardColumns
    {
        get => (int)GetValue(CardColumnsProperty);
        set => SetValue(CardColumnsProperty, value);
    }

    public CrmChuongTrinhDoiDiemPage(ICrmManagementService crmService)
    {
        InitializeComponent();

        _viewModel = new CrmChuongTrinhDoiDiemPageVM(crmService);
        DataContext = _viewModel;

        // The width is capped at 1240 before the 48 px is taken off, so the result never exceeds
        // 3. For example, 1000 px gives (1000 - 48 + 16) / 356 = 2.7, which truncates to 2
        // columns, and 300 px gives 0.75, which Math.Max raises to 1.
        SizeChanged += (_, e) =>
        {
            // ~3 cột rộng; tối thiểu 1 cột.
            CardColumns = Math.Max(1, (int)((Math.Min(e.NewSize.Width, 1240) - 48 + CardGap) / (CardMinWidth + CardGap)));
            // Drawer full-height, rộng trong vùng trang (giới hạn bởi kích thước host).
            Drawer.Width = Math.Min(DrawerWidth, e.NewSize.Width);
        };

        // Only the opening transition is handled here, so closing the editor plays no animation.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CrmChuongTrinhDoiDiemPageVM.IsEditorOpen) && _viewModel.IsEditorOpen)
            {
                PlayDrawerIn();
            }
        };
    }

    /// <summary>Drawer trượt vào từ phải + fade.</summary>
    private void PlayDrawerIn()
    {
        // The form panel is built on the first open and then kept for every later open.
        if (Drawer.Content is null)
            Drawer.Content = new DoiDiemFormPanel();

        // The form is already in place, so skipping the animation when client-area animation is
        // turned off still leaves a usable drawer.
        if (!SystemParameters.ClientAreaAnimation)
            return;
        // The slide needs a TranslateTransform set as the drawer's RenderTransform; without one
        // the drawer appears with no animation.
        if (Drawer.RenderTransform is not TranslateTransform transform)
            return;

        TimeSpan duration = TimeSpan.FromMilliseconds(220);
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

        // Over 220 ms the drawer moves from 48 px to the right back to 0 while its opacity goes
        // from 0 to 1, both with the same ease-out. Calling BeginAnimation again replaces any
        // animation still running on that property.
        var slide = new DoubleAnimation(48, 0, duration) { EasingFunction = easing };
        transform.BeginAnimation(TranslateTransform.XProperty, slide);

        var fade = new DoubleAnimation(0, 1, duration) { EasingFunction = easing };
        Drawer.BeginAnimation(OpacityProperty, fade);
    }

    public void OnNavigatedTo(object? parameter)
    {
        _viewModel.OnNavigatedTo();
    }
}
