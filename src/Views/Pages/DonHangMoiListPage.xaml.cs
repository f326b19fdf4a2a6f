/*
 * Code-behind for the new-orders list page, which assembles its header toolbar in code. The
 * toolbar has a collapsed search box bound to SearchingOrderCode, a filter toggle that reveals it,
 * a reload button separating a normal click from a 600 ms hold, and a context-menu button. The
 * page reads its DonHangMoiPageVM from DataContext and follows IsLoading and
 * IsOrderSourceFiltering through PropertyChanged from Loaded until Unloaded. Because that
 * subscription happens only on Loaded, the DataContext has to be assigned before the page is
 * shown.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ralvelia.Models;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Navigation;

namespace Ralvelia.Views.Pages;

/// <summary>
/// Interaction logic for DonHangMoiListPage.xaml
/// </summary>
public partial class DonHangMoiListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig, INavigatablePage<bool?>
{
    private Button? _reloadButton;
    private MaterialDesignThemes.Wpf.PackIcon? _reloadIcon;
    private Button? _filterButton;

    // Header search components
    private System.Windows.Controls.Border? _searchBoxContainer;
    private System.Windows.Controls.TextBox? _searchTextBox;
    // Long press on refresh button -> show menu
    private DispatcherTimer? _reloadLongPressTimer;
    /// <summary>
    /// Becomes true when the hold timer fires and tells the following mouse-up to cancel the click.
    /// Each press resets it, and so does that mouse-up.
    /// </summary>
    private bool _reloadLongPressTriggered = false;

    // IComponentHeaderConfig implementation - Header configuration
    public bool ShowHeader => true;
    public string HeaderTitle => "Đơn hàng mới";
    /// <summary>
    /// Filled once, from the constructor, with the toolbar panel; the panel is kept outside this
    /// control's visual children.
    /// </summary>
    public UIElement? CustomHeaderContent { get; private set; }
    public bool ShowBackButton => false; // Page chính, không có nút back
    public bool CanGoBack => false;

    public bool ShowBottomTab => true;
    
    /// <summary>
    /// Get strongly typed ViewModel
    /// </summary>
    private DonHangMoiPageVM? ViewModel => DataContext as DonHangMoiPageVM;

    public DonHangMoiListPage()
    {
        // InitializeComponent runs first, and the toolbar is built right after it, while
        // DataContext is still unset.
        InitializeComponent();
        
        // Tạo custom header content với Search box + Filter + Reload buttons
        CreateCustomHeaderContent();

        // Subscribe to IsLoading changes to update reload button state
        Loaded += DonHangMoiListPage_Loaded;
        Unloaded += DonHangMoiListPage_Unloaded;
        
        // Watch for DataContext being set later (lazy initialization)
        DataContextChanged += (s, e) =>
        {
            // Because the toolbar lives outside this page, the text box cannot inherit the view
            // model. It is copied across here so the SearchingOrderCode binding finds a source. A
            // null value is skipped, leaving the earlier view model on the box.
            if (_searchTextBox != null && e.NewValue != null)
            {
                _searchTextBox.DataContext = e.NewValue;
            }
        };
    }

    /// <summary>
    /// INavigatablePage implementation - called when page is navigated to
    /// parameter: true = force reload
    /// </summary>
    public void OnNavigatedTo(bool? forceReload)
    {
        // A refresh runs only for true; null and false leave the list untouched, as does a missing
        // view model.
        if (forceReload == true)
        {
            ViewModel?.RefreshOrdersCommand.Execute(null);
        }
    }

    /// <summary>
    /// Hooks PropertyChanged on the view model present at load time. The matching Unloaded handler
    /// unhooks it, so loading the same view model again does not add a second handler.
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
            // Invoke marshals to the dispatcher thread and blocks until the update is done, so the
            // view model may notify from a worker thread. Property names other than these two are
            // ignored.
            Dispatcher.Invoke(() => UpdateReloadButtonState());
        }
        else if (e.PropertyName == nameof(DonHangMoiPageVM.IsOrderSourceFiltering))
        {
            Dispatcher.Invoke(() => UpdateSearchBoxVisibility());
        }
    }

    private void UpdateReloadButtonState()
    {
        // No-op before the toolbar exists or without a view model.
        if (_reloadButton == null || _reloadIcon == null || ViewModel == null) return;

        if (ViewModel.IsLoading)
        {
            _reloadIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Reload;
            _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00db42")!);
            // Turning off hit testing during a load blocks both the click and the hold timer, so
            // no second refresh can begin until loading ends.
            _reloadButton.IsHitTestVisible = false;
            _reloadIcon.Width = 22;
            _reloadIcon.Height = 22;
            var rotate = new RotateTransform();
            _reloadIcon.RenderTransform = rotate;
            // Relative coordinates: 0.5, 0.5 puts the pivot at the icon's centre.
            _reloadIcon.RenderTransformOrigin = new Point(0.5, 0.5);
            // Spins 0 to 360 degrees once per second without end. A new transform and animation
            // are made each time loading begins, replacing any earlier ones.
            var animation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = new Duration(TimeSpan.FromSeconds(1)),
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            rotate.BeginAnimation(RotateTransform.AngleProperty, animation);
        }
        else
        {
            _reloadIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Refresh;
            _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")!);
            _reloadButton.IsHitTestVisible = true;
            _reloadIcon.Width = 22;
            _reloadIcon.Height = 22;
            if (_reloadIcon.RenderTransform is RotateTransform rotate)
            {
                // BeginAnimation with null detaches the running clock from the angle. The
                // transform is cleared next so the icon sits upright again.
                rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            }
            _reloadIcon.RenderTransform = null;
        }
    }

    /// <summary>
    /// Lays out, left to right, the search box, filter, reload and menu buttons in one horizontal
    /// panel and publishes it as CustomHeaderContent. The text binding created here has no source
    /// until DataContextChanged gives the text box a view model.
    /// </summary>
    private void CreateCustomHeaderContent()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(24, 0, 0, 0)
        };

        // Search box (initially hidden)
        _searchBoxContainer = new System.Windows.Controls.Border
        {
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2e376b")!),
            BorderBrush = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Height = 36,
            MinWidth = 200,
            MaxWidth = 300,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(12, 0, 4, 0)
        };

        var searchGrid = new Grid();
        // The text box takes the leftover width of the 200–300 border in the star column, while
        // the clear button keeps its natural size in the auto column.
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _searchTextBox = new System.Windows.Controls.TextBox
        {
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            CaretBrush = new SolidColorBrush(Colors.White),
            Padding = new Thickness(0)
        };
        
        // Set hint
        MaterialDesignThemes.Wpf.HintAssist.SetHint(_searchTextBox, "Tìm mã đơn hàng...");
        MaterialDesignThemes.Wpf.HintAssist.SetForeground(_searchTextBox, 
            new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#b0b0b0")!));
        MaterialDesignThemes.Wpf.TextFieldAssist.SetUnderlineBrush(_searchTextBox, Brushes.Transparent);

        // Bind to ViewModel
        var binding = new System.Windows.Data.Binding("SearchingOrderCode")
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
        };
        // Each keystroke updates SearchingOrderCode immediately, and view model changes come back
        // into the box because the binding is TwoWay.
        _searchTextBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, binding);

        Grid.SetColumn(_searchTextBox, 0);
        searchGrid.Children.Add(_searchTextBox);

        var clearButton = new Button
        {
            Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.Close,
                Width = 16,
                Height = 16
            },
            Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as Style,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#b0b0b0")!),
            Width = 28,
            Height = 28,
            ToolTip = "Xóa tìm kiếm",
            Visibility = Visibility.Collapsed
        };

        // An empty Text travels through the binding into SearchingOrderCode, and TextChanged then
        // collapses this button. Focus is returned so typing can resume.
        clearButton.Click += (s, e) =>
        {
            _searchTextBox.Text = string.Empty;
            _searchTextBox.Focus();
        };

        // Fires for typed text and for values set through the binding, keeping the clear button
        // visible only while there is text.
        _searchTextBox.TextChanged += (s, e) =>
        {
            clearButton.Visibility = string.IsNullOrEmpty(_searchTextBox.Text) 
                ? Visibility.Collapsed 
                : Visibility.Visible;
        };

        Grid.SetColumn(clearButton, 1);
        searchGrid.Children.Add(clearButton);

        _searchBoxContainer.Child = searchGrid;
        panel.Children.Add(_searchBoxContainer);

        // Filter button (khi nhấn sẽ hiển thị search box)
        _filterButton = new Button
        {
            Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.FilterOutline,
                Width = 22,
                Height = 22
            },
            Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as Style,
            Foreground = new SolidColorBrush(Colors.Yellow),
            Width = 36,
            Height = 36,
            ToolTip = "Lọc đơn hàng"
        };
        // Flips IsOrderSourceFiltering, sets the filled or outline filter icon to match, and
        // refreshes the search box. Nothing else updates this icon.
        _filterButton.Click += (s, e) =>
        {
            if (ViewModel != null)
            {
                ViewModel.IsOrderSourceFiltering = !ViewModel.IsOrderSourceFiltering;
                // Update icon based on state
                ((MaterialDesignThemes.Wpf.PackIcon)_filterButton.Content).Kind = 
                    ViewModel.IsOrderSourceFiltering 
                        ? MaterialDesignThemes.Wpf.PackIconKind.Filter 
                        : MaterialDesignThemes.Wpf.PackIconKind.FilterOutline;
                // Update search box visibility
                UpdateSearchBoxVisibility();
            }
        };
        _filterButton.Margin = new Thickness(4, 0, 0, 0);
        panel.Children.Add(_filterButton);

        _reloadIcon = new MaterialDesignThemes.Wpf.PackIcon
        {
            Kind = MaterialDesignThemes.Wpf.PackIconKind.Refresh,
            Width = 22,
            Height = 22
        };
        _reloadButton = new Button
        {
            Content = _reloadIcon,
            Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as Style,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")!),
            Width = 36,
            Height = 36,
            ToolTip = "Làm mới",
            Margin = new Thickness(0, 0, 4, 0)
        };
        _reloadButton.Click += (s, e) =>
        {
            ViewModel?.RefreshOrdersCommand.Execute(null);
        };

        // Long press support for reload button
        _reloadButton.PreviewMouseLeftButtonDown += (s, e) =>
        {
            _reloadLongPressTriggered = false;
            _reloadLongPressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _reloadLongPressTimer.Tick += (ts, te) =>
            {
                // The timer is stopped inside its own tick so it fires once rather than every 600
                // ms while held.
                _reloadLongPressTimer.Stop();
                _reloadLongPressTriggered = true;
                ViewModel?.RefreshOrdersLongPressCommand.Execute(null);
            };
            _reloadLongPressTimer.Start();
        };

        _reloadButton.PreviewMouseLeftButtonUp += (s, e) =>
        {
            // Stopping here is what keeps a short press from turning into a long press.
            _reloadLongPressTimer?.Stop();
            if (_reloadLongPressTriggered)
            {
                // Suppress click if long press triggered
                e.Handled = true;
                // Handling the preview mouse-up stops the button from raising Click, so a hold
                // never also runs RefreshOrdersCommand.
                _reloadLongPressTriggered = false;
            }
        };

        panel.Children.Add(_reloadButton);

        var menuButton = new Button
        {
            Content = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.MenuVertical,
                Width = 22,
                Height = 22
            },
            Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as Style,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")!),
            Width = 36,
            Height = 36,
            ToolTip = "Menu"
        };
        menuButton.Click += MenuButton_Click;
        panel.Children.Add(menuButton);

        CustomHeaderContent = panel;
    }

    private void UpdateSearchBoxVisibility()
    {
        if (_searchBoxContainer == null || ViewModel == null) return;

        if (ViewModel.IsOrderSourceFiltering)
        {
            _searchBoxContainer.Visibility = Visibility.Visible;
            // Focus goes to the box the moment it is shown, ready for an order code.
            _searchTextBox?.Focus();
        }
        else
        {
            _searchBoxContainer.Visibility = Visibility.Collapsed;
            // Reset search code when closing
            if (_searchTextBox != null)
            {
                // The empty text flows into SearchingOrderCode, so closing the box also ends the
                // search.
                _searchTextBox.Text = string.Empty;
            }
        }
    }


    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        
        // Built fresh on each click, so AllowWebsiteFeature is checked every time the menu opens.
        var contextMenu = new ContextMenu();
        
        var instructionMenuItem = new MenuItem
        {
            Header = "Hướng dẫn sử dụng",
            Icon = new MaterialDesignThemes.Wpf.PackIcon
            {
                Kind = MaterialDesignThemes.Wpf.PackIconKind.BookOpenVariant
            }
        };
        instructionMenuItem.Click += (s, args) =>
        {
            ViewModel?.ShowInstructionCommand.Execute(null);
        };
        contextMenu.Items.Add(instructionMenuItem);
        
        // Thêm các menu item theo điều kiện
        if (FeatureState.Instance.AllowWebsiteFeature)
        {
            // Without the website feature, neither this separator nor the merged-orders entry is
            // added, and only the instruction entry shows.
            contextMenu.Items.Add(new Separator());
            
            // Cộng dồn đơn - Hiển thị cộng dồn nhanh 3 ngày gần nhất
            var mergedOrdersMenuItem = new MenuItem
            {
                Header = "Cộng dồn đơn",
                Icon = new MaterialDesignThemes.Wpf.PackIcon
                {
                    Kind = MaterialDesignThemes.Wpf.PackIconKind.FileDocumentMultipleOutline
                }
            };
            mergedOrdersMenuItem.Click += (s, args) =>
            {
                ViewModel?.NavigateToMergedOrdersCommand.Execute(null);
            };
            contextMenu.Items.Add(mergedOrdersMenuItem);
        }
        
        // PlacementTarget anchors the menu at the clicked button before IsOpen shows it.
        contextMenu.PlacementTarget = button;
        contextMenu.IsOpen = true;
    }

    /// <summary>
    /// Handle card click để set background và trigger navigation.
    /// </summary>
    private void OrderCard_Click(object sender, MouseButtonEventArgs e)
    {
        var card = sender as MaterialDesignThemes.Wpf.Card;
        var order = card?.Tag as MerchantOrder;
        // Navigation happens only when the sender is a Card whose Tag is a MerchantOrder;
        // otherwise the click is ignored.
        if (order != null)
        {
            ViewModel?.NavigateToDetailCommand.Execute(order);
        }
    }
}
