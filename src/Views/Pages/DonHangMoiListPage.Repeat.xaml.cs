/*
 * Code-behind for the new-orders list, whose header toolbar is built in code: a hidden search box
 * bound to SearchingOrderCode, a filter toggle, a reload button that tells a click from a 600 ms
 * long press, and a menu button. The view model is whatever DonHangMoiPageVM sits in DataContext.
 * Between Loaded and Unloaded the page listens to its PropertyChanged, so IsLoading drives the
 * spinning reload icon and IsOrderSourceFiltering drives the search box. DataContext must be set
 * before the page loads, because the subscription is made only on Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using Ralvelia.Navigation;
using Ralvelia.Core;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Controls;
using Ralvelia.Models;
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Ralvelia.Services;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Page hiển thị danh sách đơn hàng mới
    /// </summary>
    public partial class DonHangMoiListPage : UserControl, IComponentHeaderConfig,
        IComponentBottomTabConfig, INavigatablePage<bool?>
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Đơn hàng mới";
        /// <summary>
        /// Assigned once from the constructor to the toolbar panel, which is never added to this
        /// control's own children.
        /// </summary>
        public UIElement? CustomHeaderContent { get; private set; }
        public bool ShowBackButton => false;
        public bool CanGoBack => false;
        public bool ShowBottomTab => true;

        // Header buttons
        private Button _reloadButton;
        private PackIcon _reloadIcon;
        private Button _filterButton;
        private Border _searchBoxContainer;
        private TextBox _searchTextBox;
        /// <summary>
        /// A new timer is created on each press of the reload button and stopped on release. If the
        /// button is still held after 600 ms, the timer fires the long-press command.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _reloadLongPressTimer;
        /// <summary>
        /// Set by the long-press tick so that the next mouse-up swallows the click. It is cleared
        /// on every press and after that mouse-up.
        /// </summary>
        private bool _reloadLongPressTriggered;

        public DonHangMoiListPage()
        {
            InitializeComponent();
            CreateCustomHeaderContent();
            this.Loaded += DonHangMoiListPage_Loaded;
            this.Unloaded += DonHangMoiListPage_Unloaded;

            // The header controls are not children of this page, so the view model is copied onto
            // the search box here. Without this, its SearchingOrderCode binding would have no
            // source. A null DataContext is not copied, and the box keeps the previous one.
            this.DataContextChanged += (s, e) =>
            {
                if (_searchTextBox != null && e.NewValue != null)
                {
                    _searchTextBox.DataContext = e.NewValue;
                }
            };
        }

        public void OnNavigatedTo(bool? forceReload)
        {
            // Only true forces a refresh; false or null keeps the current list. If no view model
            // is set yet, nothing happens.
            if (forceReload == true)
            {
                ViewModel?.RefreshOrdersCommand.Execute(null);
            }
        }

        /// <summary>
        /// Null until a DonHangMoiPageVM is the DataContext, so every use checks it.
        /// </summary>
        private DonHangMoiPageVM? ViewModel => DataContext as DonHangMoiPageVM;

        /// <summary>
        /// Subscribes to whichever view model is the DataContext at load time. Unloaded removes the
        /// same handler, so repeated load cycles do not stack handlers on one view model.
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
            if (e.PropertyName == nameof(DonHangMoiPageVM.IsLoading))
            {
                // Dispatcher.Invoke runs the UI update on the page's thread and waits for it to
                // finish, so notifications raised on another thread are safe to react to. Other
                // property names are ignored.
                Dispatcher.Invoke(() => UpdateReloadButtonState());
            }
            else if (e.PropertyName == nameof(DonHangMoiPageVM.IsOrderSourceFiltering))
            {
                Dispatcher.Invoke(() => UpdateSearchBoxVisibility());
            }
        }

        private void UpdateReloadButtonState()
        {
            // Skips quietly while the header or the view model is missing.
            if (_reloadButton == null || _reloadIcon == null || ViewModel == null) return;

            if (ViewModel.IsLoading)
            {
                // Đổi icon, xoay 360° liên tục, disable click, màu xanh lá
                _reloadIcon.Kind = PackIconKind.Refresh;
                _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00db42"));
                // While loading, the button is not hit-testable. Neither a click nor a long press
                // can start another refresh until IsLoading turns false.
                _reloadButton.IsHitTestVisible = false;
                _reloadIcon.Width = 22;
                _reloadIcon.Height = 22;

                // Tạo RotateTransform và animation xoay 360° liên tục
                var rotateTransform = new RotateTransform();
                _reloadIcon.RenderTransform = rotateTransform;
                // The origin is relative to the icon's size, so 0.5, 0.5 spins the icon about its
                // centre.
                _reloadIcon.RenderTransformOrigin = new Point(0.5, 0.5);

                // One full turn per second, repeated until the not-loading branch removes it. Each
                // switch to loading replaces the previous transform and animation with new ones.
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
                // Khôi phục icon và trạng thái
                _reloadIcon.Kind = PackIconKind.RefreshCircle;
                _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff"));
                _reloadButton.IsHitTestVisible = true;
                _reloadIcon.Width = 22;
                _reloadIcon.Height = 22;

                // Dừng animation và reset transform
                if (_reloadIcon.RenderTransform is RotateTransform existingTransform)
                {
                    // Passing null removes the running animation from the angle. The transform is
                    // then dropped so the icon rests upright.
                    existingTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                }
                _reloadIcon.RenderTransform = null;
            }
        }

        #region Header Content

        /// <summary>
        /// Builds the toolbar from left to right: search box, filter, reload, menu. It runs before
        /// any DataContext exists, so the text binding made here resolves only after the
        /// DataContextChanged handler hands the view model to the text box.
        /// </summary>
        private void CreateCustomHeaderContent()
        {
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(24, 0, 0, 0)
            };

            // SearchTextBox (ẩn mặc định)
            _searchBoxContainer = new Border
            {
                Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2e376b")),
                BorderBrush = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(20),
                Height = 36,
                MinWidth = 200,
                MaxWidth = 300,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(12, 0, 4, 0)
            };

            var containerGrid = new Grid();
            // The star column gives the text box all remaining width inside the 200–300 border,
            // and the auto column keeps the clear button at its own size.
            containerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            containerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // TextBox tìm kiếm
            _searchTextBox = new TextBox
            {
                Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                CaretBrush = new SolidColorBrush(Colors.White),
                Padding = new Thickness(0)
            };
            HintAssist.SetHint(_searchTextBox, "Tìm mã đơn hàng...");
            HintAssist.SetForeground(_searchTextBox, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b0b0b0")));
            TextFieldAssist.SetUnderlineBrush(_searchTextBox, Brushes.Transparent);
            // TwoWay with PropertyChanged pushes every keystroke to SearchingOrderCode straight
            // away, and changes made by the view model flow back into the box.
            var textBinding = new System.Windows.Data.Binding("SearchingOrderCode") { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged };
            _searchTextBox.SetBinding(TextBox.TextProperty, textBinding);
            Grid.SetColumn(_searchTextBox, 0);
            containerGrid.Children.Add(_searchTextBox);

            // Clear button
            var clearButton = new Button
            {
                Content = new PackIcon { Kind = PackIconKind.Close, Width = 16, Height = 16 },
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b0b0b0")),
                Width = 28,
                Height = 28,
                ToolTip = "Xóa tìm kiếm",
                Visibility = Visibility.Collapsed
            };
            // Emptying Text also writes an empty string to SearchingOrderCode through the binding.
            // The TextChanged handler below then hides this button.
            clearButton.Click += (s, e) =>
            {
                _searchTextBox.Text = string.Empty;
                _searchTextBox.Focus();
            };
            // Runs on every change, whether typed or coming from the binding, so the clear button
            // shows exactly when the box holds text.
            _searchTextBox.TextChanged += (s, e) =>
            {
                clearButton.Visibility = string.IsNullOrEmpty(_searchTextBox.Text)
                    ? Visibility.Collapsed
                    : Visibility.Visible;
            };
            Grid.SetColumn(clearButton, 1);
            containerGrid.Children.Add(clearButton);

            _searchBoxContainer.Child = containerGrid;
            stackPanel.Children.Add(_searchBoxContainer);

            // Filter button
            _filterButton = new Button
            {
                Content = new PackIcon { Kind = PackIconKind.FilterOutline, Width = 22, Height = 22 },
                Style = Application.Current.FindResource("MaterialDesignIconButton") as Style,
                Foreground = new SolidColorBrush(Colors.Yellow),
                Width = 36,
                Height = 36,
                ToolTip = "Lọc đơn hàng",
                Margin = new Thickness(4, 0, 0, 0)
            };
            // Toggles the view model flag, swaps the outline and filled filter icons to match, and
            // shows or hides the search box. The icon is changed only here.
            _filterButton.Click += (s, e) =>
            {
                if (ViewModel != null)
                {
                    ViewModel.IsOrderSourceFiltering = !ViewModel.IsOrderSourceFiltering;

                    // Đổi icon filter
                    ((PackIcon)_filterButton.Content).Kind = ViewModel.IsOrderSourceFiltering
                        ? PackIconKind.Filter
                        : PackIconKind.FilterOutline;

                    // Called directly, so the box reacts even without a PropertyChanged for the
                    // flag. If that notification does arrive, the handler repeats the same update
                    // with the same result.
                    UpdateSearchBoxVisibility();
                }
            };
            stackPanel.Children.Add(_filterButton);

            // Reload button
            _reloadIcon = new PackIcon { Kind = PackIconKind.RefreshCircle, Width = 22, Height = 22 };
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
            _reloadButton.Click += (s, e) =>
            {
                ViewModel?.RefreshOrdersCommand.Execute(null);
            };
            // A press starts a 600 ms timer. For example, a 300 ms press stops the timer on
            // release and Click runs the normal refresh. A 700 ms hold runs
            // RefreshOrdersLongPressCommand at 600 ms, and the release then suppresses Click.
            _reloadButton.PreviewMouseLeftButtonDown += (s, e) =>
            {
                _reloadLongPressTriggered = false;
                _reloadLongPressTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(600)
                };
                _reloadLongPressTimer.Tick += (ts, te) =>
                {
                    // Stopping first keeps the tick from repeating every 600 ms while the button
                    // is held.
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
                    // Marking the preview mouse-up handled keeps the button from raising Click, so
                    // a long press does not also run the ordinary refresh.
                    e.Handled = true;
                    _reloadLongPressTriggered = false;
                }
            };
            stackPanel.Children.Add(_reloadButton);

            // Menu button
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

            stackPanel.Children.Add(menuButton);

            CustomHeaderContent = stackPanel;
        }

        private void UpdateSearchBoxVisibility()
        {
            if (_searchBoxContainer == null || ViewModel == null) return;

            if (ViewModel.IsOrderSourceFiltering)
            {
                _searchBoxContainer.Visibility = Visibility.Visible;
                // Focus moves into the box as soon as it appears, so an order code can be typed
                // right away.
                _searchTextBox?.Focus();
            }
            else
            {
                _searchBoxContainer.Visibility = Visibility.Collapsed;
                if (_searchTextBox != null)
                {
                    // Clearing the text also clears SearchingOrderCode through the binding, so
                    // hiding the box drops any search in progress.
                    _searchTextBox.Text = string.Empty;
                }
            }
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button menuButton) return;

            // A new menu is built on each click, so the feature flag is read at click time.
            var contextMenu = new ContextMenu();

            var instructionMenuItem = new MenuItem
            {
                Header = "Hướng dẫn sử dụng",
                Icon = new PackIcon { Kind = PackIconKind.InformationCircle }
            };
            instructionMenuItem.Click += (s, args) =>
            {
                ViewModel?.ShowInstructionCommand.Execute(null);
            };
            contextMenu.Items.Add(instructionMenuItem);

            // The separator and the merged-orders entry appear only while the website feature is
            // allowed; otherwise the menu holds just the instruction entry.
            if (State.FeatureState.Instance.AllowWebsiteFeature)
            {
                contextMenu.Items.Add(new Separator());

                var mergedOrdersMenuItem = new MenuItem
                {
                    Header = "Cộng dồn đơn",
                    Icon = new PackIcon { Kind = PackIconKind.FormatListBulleted }
                };
                mergedOrdersMenuItem.Click += (s, args) =>
                {
                    ViewModel?.NavigateToMergedOrdersCommand.Execute(null);
                };
                contextMenu.Items.Add(mergedOrdersMenuItem);
            }

            contextMenu.PlacementTarget = menuButton;
            contextMenu.IsOpen = true;
        }

        private void OrderCard_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a Card whose Tag holds a MerchantOrder navigates; any other sender or Tag is
            // ignored.
            if ((sender as Card)?.Tag is not MerchantOrder order) return;
            ViewModel?.NavigateToDetailCommand.Execute(order);
        }

        #endregion
    }
}
