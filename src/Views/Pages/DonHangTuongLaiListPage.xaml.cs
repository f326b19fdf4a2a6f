/*
 * Code-behind for the pre-order list page. It builds a reload button and a menu button as header
 * content, sends card taps, menu picks and refreshes to commands on the page's view model, and
 * mirrors the view model's IsLoading flag onto the reload button. The view model is whatever
 * DataContext holds, read fresh on each use. Holding the reload button for 600 ms runs a separate
 * long-press refresh command and swallows the click that the release would otherwise raise.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Page hiển thị danh sách đơn đặt trước - tương lai
    /// Quản lý các đơn hàng được đặt trước với thời gian cụ thể
    /// </summary>
    public partial class DonHangTuongLaiListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig, INavigatablePage<bool?>
    {
        /// <summary>
        /// The reload button and its icon are created once in CreateCustomHeaderContent and later
        /// restyled by UpdateReloadButtonState.
        /// </summary>
        private Button? _reloadButton;
        private PackIcon? _reloadIcon;
        /// <summary>
        /// Becomes true when the long-press timer fires, so the following mouse-up knows to
        /// suppress the normal click refresh.
        /// </summary>
        private DispatcherTimer? _reloadLongPressTimer;
        private bool _reloadLongPressTriggered = false;

        public DonHangTuongLaiListPage()
        {
            // Header content is built here, before any DataContext exists; the PropertyChanged
            // subscription waits until Loaded, so DataContext must be set before the page loads,
            // as the host page does right after resolving it.
            InitializeComponent();
            CreateCustomHeaderContent();
            Loaded += DonHangTuongLaiListPage_Loaded;
            Unloaded += DonHangTuongLaiListPage_Unloaded;
        }

        #region INavigatablePage Implementation

        /// <summary>
        /// Được gọi khi navigate tới page này
        /// </summary>
        /// <param name="forceReload">True nếu muốn reload dữ liệu</param>
        public void OnNavigatedTo(bool? forceReload)
        {
            // Only an explicit true refreshes; null or false leaves the already loaded list as it
            // is.
            if (forceReload == true)
            {
                ViewModel?.RefreshOrdersCommand.Execute(null);
            }
        }

        private void DonHangTuongLaiListPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Subscribed on Loaded and removed on Unloaded so the view model does not keep
                // calling into a page that is off screen.
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void DonHangTuongLaiListPage_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModel.IsLoading))
            {
                // Dispatcher.Invoke runs the update on the UI thread, since the button and icon
                // can only be touched on the thread that created them.
                Dispatcher.Invoke(() => UpdateReloadButtonState());
            }
        }

        private void UpdateReloadButtonState()
        {
            // Does nothing if the header controls or the view model are not available yet.
            if (_reloadButton == null || _reloadIcon == null || ViewModel == null)
                return;
            if (ViewModel.IsLoading)
            {
                _reloadIcon.Kind = PackIconKind.Loading;
                _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00db42")!);
                // Hit testing is turned off while loading so a second refresh cannot start until
                // the first finishes.
                _reloadButton.IsHitTestVisible = false;
                _reloadIcon.Width = 22;
                _reloadIcon.Height = 22;

                var rotateTransform = new RotateTransform();
                _reloadIcon.RenderTransform = rotateTransform;
                // Origin (0.5, 0.5) spins the icon around its centre rather than its top-left
                // corner; the animation turns it 0 to 360 degrees each second until removed.
                _reloadIcon.RenderTransformOrigin = new Point(0.5, 0.5);

                var animation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = TimeSpan.FromSeconds(1),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
            }
            else
            {
                _reloadIcon.Kind = PackIconKind.Reload;
                _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")!);
                _reloadButton.IsHitTestVisible = true;
                _reloadIcon.Width = 22;
                _reloadIcon.Height = 22;

                if (_reloadIcon.RenderTransform is RotateTransform rotateTransform)
                {
                    // Passing null to BeginAnimation stops the endless rotation before the
                    // transform is dropped.
                    rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                }
                _reloadIcon.RenderTransform = null;
            }
        }
        #endregion

        #region IComponentHeaderConfig Implementation

        /// <summary>Header configuration for this page</summary>
        public bool ShowHeader => true;
        public string HeaderTitle => "Đơn Đặt Trước";
        public UIElement? CustomHeaderContent { get; private set; }
        public bool ShowBackButton => false;
        public bool CanGoBack => false;

        #endregion

        #region IComponentBottomTabConfig Implementation
        public bool ShowBottomTab => true;
        #endregion

        #region Properties

        /// <summary>
        /// Read from DataContext on each access rather than cached, so it is null until a
        /// DonHangTuongLaiPageVM is assigned.
        /// </summary>
        private DonHangTuongLaiPageVM? ViewModel => DataContext as DonHangTuongLaiPageVM;

        #endregion

        #region Event Handlers

        /// <summary>
        /// Xử lý click vào card đơn hàng - delegates to ViewModel
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is MaterialDesignThemes.Wpf.Card card)
            {
                // Only cards bound to a MerchantOrder navigate; any other card is ignored.
                var order = card.DataContext as MerchantOrder;
                if (order != null)
                {
                    var viewModel = DataContext as DonHangTuongLaiPageVM;
                    viewModel?.NavigateToDetailCommand.Execute(order);
                }
            }
        }
        #endregion

        private void CreateCustomHeaderContent()
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(24, 0, 0, 0) };

            _reloadIcon = new PackIcon { Kind = PackIconKind.Reload, Width = 22, Height = 22 };
            _reloadButton = new Button
            {
                Content = _reloadIcon,
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")!),
                Width = 36,
                Height = 36,
                ToolTip = "Làm mới",
                Margin = new Thickness(0, 0, 4, 0)
            };
            // Click handles a normal tap; the two preview handlers run before it and implement the
            // long press.
            _reloadButton.Click += reloadButton_Click;
            _reloadButton.PreviewMouseLeftButtonDown += ReloadButton_PreviewMouseLeftButtonDown;
            _reloadButton.PreviewMouseLeftButtonUp += ReloadButton_PreviewMouseLeftButtonUp;
            sp.Children.Add(_reloadButton);

            var btnMenu = new Button
            {
                Content = new PackIcon { Kind = PackIconKind.DotsVertical, Width = 22, Height = 22 },
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")!),
                Width = 36,
                Height = 36,
                ToolTip = "Menu"
            };
            btnMenu.Click += MenuButton_Click;
            sp.Children.Add(btnMenu);

            CustomHeaderContent = sp;
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;

            var contextMenu = new ContextMenu();

            // The merged-orders entry is added only when the website feature is enabled; without
            // it the menu opens with no items.
            if (Ralvelia.State.FeatureState.Instance.AllowWebsiteFeature)
            {
                var mergedItem = new MenuItem { Header = "Cộng dồn đơn", Icon = new PackIcon { Kind = PackIconKind.MergeType } };
                mergedItem.Click += (_, _) => ViewModel?.NavigateToMergedOrdersCommand.Execute(null);
                contextMenu.Items.Add(mergedItem);
            }

            // A new menu is built on each click and anchored to the button that was clicked.
            contextMenu.PlacementTarget = btn;
            contextMenu.IsOpen = true;
        }

        private void reloadButton_Click(object s, RoutedEventArgs e) => ViewModel?.RefreshOrdersCommand.Execute(null);

        private void ReloadButton_PreviewMouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            _reloadLongPressTriggered = false;
            // Each press starts a fresh 600 ms timer; if the button is released sooner, the
            // mouse-up stops it and the ordinary Click refresh runs.
            _reloadLongPressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _reloadLongPressTimer.Tick += ReloadLongPressTimer_Tick;
            _reloadLongPressTimer.Start();
        }

        private void ReloadLongPressTimer_Tick(object? ts, EventArgs te)
        {
            // Stopped first so the long-press action runs once per press rather than every 600 ms.
            _reloadLongPressTimer!.Stop();
            _reloadLongPressTriggered = true;
            ViewModel?.RefreshOrdersLongPressCommand.Execute(null);
        }

        private void ReloadButton_PreviewMouseLeftButtonUp(object s, MouseButtonEventArgs e)
        {
            _reloadLongPressTimer?.Stop();
            if (_reloadLongPressTriggered)
            {
                // Marking the release handled keeps the button from raising Click, so a long press
                // does not also run the normal refresh.
                e.Handled = true;
                _reloadLongPressTriggered = false;
            }
        }
    }
}
