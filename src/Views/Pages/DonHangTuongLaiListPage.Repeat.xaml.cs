/*
 * A WPF page that lists orders bound to a DonHangTuongLaiPageVM taken from its DataContext, and
 * supplies its own header with a reload button and a menu button. Clicks, presses and card taps
 * are forwarded to commands on that view model. The view model's PropertyChanged is subscribed on
 * Loaded and removed on Unloaded. Each change of IsLoading swaps the reload icon between a
 * spinning loader that blocks input and the normal reload icon. The reload button runs one command
 * on a short click and a different command when held for 600 ms.
 */
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.State;
using Ralvelia.ViewModels.PageViewModels;
using MaterialDesignThemes.Wpf;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Ralvelia.Views.Pages
{
    public partial class DonHangTuongLaiListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig, INavigatablePage<bool?>
    {
        /// <summary>
        /// Header controls are built once in CreateCustomHeaderContent, and UpdateReloadButtonState
        /// changes the icon's look through these references.
        /// </summary>
        private Button? _reloadButton;
        private PackIcon? _reloadIcon;
        /// <summary>
        /// A new timer is created on every press of the reload button. The flag records whether its
        /// 600 ms tick fired before release, so the release can be told apart from a short click.
        /// </summary>
        private DispatcherTimer? _reloadLongPressTimer;
        private bool _reloadLongPressTriggered;

        public bool ShowHeader => true;
        public string HeaderTitle => "Đơn Đặt Trước";
        /// <summary>
        /// Filled by the constructor with a horizontal panel holding the reload and menu buttons.
        /// </summary>
        public UIElement? CustomHeaderContent { get; private set; }
        public bool ShowBackButton => false;
        public bool CanGoBack => false;
        public bool ShowBottomTab => true;

        /// <summary>
        /// Null whenever DataContext is not a DonHangTuongLaiPageVM, so every command call below
        /// uses ?. and does nothing in that case.
        /// </summary>
        private DonHangTuongLaiPageVM? ViewModel => DataContext as DonHangTuongLaiPageVM;

        public DonHangTuongLaiListPage()
        {
            InitializeComponent();
            CreateCustomHeaderContent();

            this.Loaded += DonHangMoiListPage_Loaded;
            this.Unloaded += DonHangMoiListPage_Unloaded;
        }

        /// <summary>
        /// Only an explicit true refreshes; null and false keep the orders already loaded.
        /// </summary>
        public void OnNavigatedTo(bool? forceReload)
        {
            if (forceReload == true)
            {
                ViewModel?.RefreshOrdersCommand.Execute(null);
            }
        }

        /// <summary>
        /// Subscribes to whatever view model is the DataContext at load time; the Unloaded handler
        /// removes the same handler when the page leaves the tree.
        /// </summary>
        private void DonHangMoiListPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void DonHangMoiListPage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(DonHangTuongLaiPageVM.IsLoading))
            {
                // PropertyChanged may be raised off the UI thread; Invoke runs the icon update
                // synchronously on the dispatcher thread, where WPF elements must be touched.
                Dispatcher.Invoke(() =>
                {
                    UpdateReloadButtonState();
                });
            }
        }

        private void UpdateReloadButtonState()
        {
            // Returns quietly before the header is built or when no view model is bound.
            if (_reloadButton == null || _reloadIcon == null || ViewModel == null)
                return;

            if (ViewModel.IsLoading)
            {
                _reloadIcon.Kind = PackIconKind.LoaderVariant;
                _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00db42"));
                // Turning off hit testing blocks both click and long press while a load runs, so a
                // second refresh cannot start on top of the first.
                _reloadButton.IsHitTestVisible = false;
                _reloadIcon.Width = 22;
                _reloadIcon.Height = 22;

                // A fresh RotateTransform centred at (0.5, 0.5) spins the icon in place, from 0 to
                // 360 degrees once per second, repeating until the else branch removes it.
                var rotateTransform = new RotateTransform();
                _reloadIcon.RenderTransform = rotateTransform;
                _reloadIcon.RenderTransformOrigin = new Point(0.5, 0.5);

                var doubleAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromSeconds(1),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, doubleAnimation);
            }
            else
            {
                _reloadIcon.Kind = PackIconKind.Reload;
                _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff"));
                _reloadButton.IsHitTestVisible = true;
                _reloadIcon.Width = 22;
                _reloadIcon.Height = 22;

                if (_reloadIcon.RenderTransform is RotateTransform rt)
                {
                    // Passing null ends the endless animation on the old transform before the
                    // transform is dropped.
                    rt.BeginAnimation(RotateTransform.AngleProperty, null);
                }
                _reloadIcon.RenderTransform = null;
            }
        }

        private void CreateCustomHeaderContent()
        {
            var headerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(24, 0, 0, 0)
            };

            _reloadIcon = new PackIcon { Kind = PackIconKind.Reload, Width = 22, Height = 22 };
            _reloadButton = new Button
            {
                Content = _reloadIcon,
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")),
                Width = 36,
                Height = 36,
                ToolTip = "Làm mới",
                Margin = new Thickness(0, 0, 4, 0)
            };

            // Short press: released before 600 ms, the timer is stopped in the mouse-up handler,
            // the flag stays false and this Click runs the normal refresh.
            _reloadButton.Click += (s, e) =>
            {
                ViewModel?.RefreshOrdersCommand.Execute(null);
            };
            _reloadButton.PreviewMouseLeftButtonDown += (s, e) =>
            {
                _reloadLongPressTriggered = false;
                // Example: held for 700 ms, the tick at 600 ms stops the timer, sets the flag and
                // runs the long-press command, and the later release then finds the flag set.
                _reloadLongPressTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(600)
                };
                _reloadLongPressTimer.Tick += (ts, te) =>
                {
                    _reloadLongPressTimer.Stop();
                    _reloadLongPressTriggered = true;
                    ViewModel?.RefreshOrdersLongPressCommand.Execute(null);
                };
                _reloadLongPressTimer.Start();
            };
            _reloadButton.PreviewMouseLeftButtonUp += (s, e) =>
            {
                _reloadLongPressTimer?.Stop();
                if (_reloadLongPressTriggered)
                {
                    // Marking the release handled keeps it from being processed as an ordinary
                    // click, so a long press does not also run the normal refresh; the flag is
                    // cleared for the next press.
                    e.Handled = true;
                    _reloadLongPressTriggered = false;
                }
            };
            headerPanel.Children.Add(_reloadButton);

            var menuButton = new Button
            {
                Content = new PackIcon { Kind = PackIconKind.Menu, Width = 22, Height = 22 },
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")),
                Width = 36,
                Height = 36,
                ToolTip = "Menu"
            };
            menuButton.Click += MenuButton_Click;
            headerPanel.Children.Add(menuButton);

            CustomHeaderContent = headerPanel;
        }

        /// <summary>
        /// Builds a new menu on each click and anchors it to the clicked button.
        /// </summary>
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;

            var contextMenu = new ContextMenu();
            // The merged-orders item is added only when the website feature is allowed; otherwise
            // the menu still opens but has no items.
            if (FeatureState.Instance.AllowWebsiteFeature)
            {
                var mergedOrdersItem = new MenuItem
                {
                    Header = "Cộng dồn đơn",
                    Icon = new PackIcon { Kind = PackIconKind.SelectAll }
                };
                mergedOrdersItem.Click += (s, args) =>
                {
                    ViewModel?.NavigateToMergedOrdersCommand.Execute(null);
                };
                contextMenu.Items.Add(mergedOrdersItem);
            }

            contextMenu.PlacementTarget = btn;
            contextMenu.IsOpen = true;
        }

        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only cards bound to a MerchantOrder react, and that order is passed to the detail
            // command.
            if (sender is Card card && card.DataContext is MerchantOrder order)
            {
                ViewModel?.NavigateToDetailCommand.Execute(order);
            }
        }
    }
}
