/*
 * Code-behind for the history order list. It builds the header controls in code (a search box, a
 * filter toggle and a reload button), hands them out through CustomHeaderContent, and keeps them
 * in step with the LichSuPageVM taken from DataContext. While the page is loaded it listens to the
 * view model's PropertyChanged: IsLoading drives the reload icon's spin and clickability, and
 * IsOrderSourceFiltering drives the search box's visibility. The search text is two-way bound to
 * SearchingOrderCode. Order card clicks and reload clicks go to view model commands. A
 * DatePicker's popup calendar is recoloured and its weekday headers relabelled each time it opens.
 */
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Views.Pages;
using Ralvelia.ViewModels.PageViewModels;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Material = MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Pages
{
    public partial class LichSuListPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public LichSuListPage()
        {
            // The header is built after InitializeComponent, so every header field is assigned by
            // the time the constructor returns.
            InitializeComponent();
            CreateCustomHeaderContent();

            Loaded += LichSuListPage_Loaded;
            Unloaded += LichSuListPage_Unloaded;

            // Set DataContext cho TextBox khi DataContext của page thay đổi
            this.DataContextChanged += (s, e) =>
            {
                // The text box lives in CustomHeaderContent rather than in this page's own
                // content, so the page's DataContext is copied to it by hand for its
                // SearchingOrderCode binding. A null new value is skipped, which leaves the text
                // box bound to the previous view model.
                if (_searchTextBox != null && e.NewValue != null)
                {
                    _searchTextBox.DataContext = e.NewValue;
                }
            };
        }

        /// <summary>
        /// ViewModel is read when Loaded fires, so the view model must already be set by then to be
        /// subscribed. Unloaded removes the same handler, so each Loaded/Unloaded pair adds and
        /// removes one subscription.
        /// </summary>
        private void LichSuListPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribe to ViewModel property changes
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            }
        }

        private void LichSuListPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribe to prevent memory leaks
            if (ViewModel != null)
            {
                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }
        }

        /// <summary>
        /// Only two property names matter here; all other changes are ignored.
        /// </summary>
        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewModel.IsLoading))
            {
                // Dispatcher.Invoke runs the update on the page's UI thread and blocks the caller
                // until it finishes. This lets the view model raise changes from a worker thread
                // while the code still touches controls only on the UI thread.
                Dispatcher.Invoke(UpdateReloadButtonState);
            }
            else if (e.PropertyName == nameof(ViewModel.IsOrderSourceFiltering))
            {
                Dispatcher.Invoke(UpdateSearchBoxVisibility);
            }
        }

        private void UpdateReloadButtonState()
        {
            // All three guards are needed: the header fields exist only after the constructor, and
            // ViewModel is null until a LichSuPageVM is the DataContext.
            if (_reloadButton == null || _reloadIcon == null || ViewModel == null)
                return;

            if (ViewModel.IsLoading)
            {
                // Loading state: spinning arrow with green color
                _reloadIcon.Kind = Material.PackIconKind.CachedRound;
                _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00db42"));
                // Turning off hit-testing ignores clicks while loading, so RefreshOrdersCommand
                // cannot be started again until IsLoading goes false.
                _reloadButton.IsHitTestVisible = false;

                // Keep original size
                _reloadIcon.Width = 22;
                _reloadIcon.Height = 22;

                // Add rotation animation
                var rotateTransform = new RotateTransform();
                // A new RotateTransform is created on every entry into the loading state. The
                // centre origin (0.5, 0.5) makes the icon spin in place instead of around its
                // top-left corner.
                _reloadIcon.RenderTransform = rotateTransform;
                _reloadIcon.RenderTransformOrigin = new Point(0.5, 0.5);

                var rotateAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 360,
                    Duration = new Duration(TimeSpan.FromSeconds(1)),
                    RepeatBehavior = RepeatBehavior.Forever
                };

                // One full turn per second, repeated until the non-loading branch clears the
                // animation.
                rotateTransform.BeginAnimation(RotateTransform.AngleProperty, rotateAnimation);
            }
            else
            {
                // Normal state: static refresh arrow
                _reloadIcon.Kind = Material.PackIconKind.Refresh;
                _reloadIcon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff"));
                _reloadButton.IsHitTestVisible = true;

                // Keep original size
                _reloadIcon.Width = 22;
                _reloadIcon.Height = 22;

                // Stop rotation animation
                if (_reloadIcon.RenderTransform is RotateTransform rotateTransform)
                {
                    // Passing null to BeginAnimation removes the running animation from the Angle
                    // property. The transform is then dropped, so the icon goes back to its
                    // unrotated position.
                    rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                }

                // Remove transform
                _reloadIcon.RenderTransform = null;
            }
        }

        #region Header Properties

        /// <summary>
        /// Hiển thị header
        /// </summary>
        public bool ShowHeader => true;

        /// <summary>
        /// Tiêu đề header cho trang này
        /// </summary>
        public string HeaderTitle => "Lịch sử";

        /// <summary>
        /// Nội dung custom cho header
        /// </summary>
        public UIElement? CustomHeaderContent { get; private set; }

        /// <summary>
        /// Hiển thị nút back
        /// </summary>
        public bool ShowBackButton => false;

        /// <summary>
        /// Có thể back được hay không
        /// </summary>
        public bool CanGoBack => false;

        /// <summary>
        /// Hiển thị bottom tab
        /// </summary>
        public bool ShowBottomTab => true;

        #endregion

        /// <summary>
        /// Null whenever DataContext is missing or is not a LichSuPageVM, so every user of it
        /// checks for null or uses ?. first.
        /// </summary>
        private LichSuPageVM? ViewModel => DataContext as LichSuPageVM;

        /// <summary>
        /// Tạo custom header content
        /// </summary>
        private void CreateCustomHeaderContent()
        {
            // The children are added in the order search box, filter button, reload button, and
            // that order sets their left-to-right placement in the header.
            var headerPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(24, 0, 0, 0)
            };

            // Search box (hiển thị/ẩn dựa trên _isOrderSourceFiltering)
            _searchBoxContainer = new Border
            {
                Visibility = Visibility.Collapsed,
                Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#2e376b"),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.White),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(20),
                Height = 36,
                MinWidth = 200,
                MaxWidth = 300,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(12, 0, 4, 0)
            };

            var searchGrid = new Grid();
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // TextBox inline - không dùng Material Design để tránh nghiêng chữ
            _searchTextBox = new System.Windows.Controls.TextBox
            {
                Background = System.Windows.Media.Brushes.Transparent,
                Foreground = new SolidColorBrush(System.Windows.Media.Colors.White),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 14,
                CaretBrush = new SolidColorBrush(System.Windows.Media.Colors.White),
                Padding = new Thickness(2, 0, 8, 0)
            };

            // The hint and underline settings come from Material Design attached properties, which
            // apply to the plain TextBox as well.
            Material.HintAssist.SetHint(_searchTextBox, "Tìm mã đơn - tên khách hàng");
            Material.HintAssist.SetForeground(_searchTextBox, (SolidColorBrush)new BrushConverter().ConvertFrom("#b0b0b0")!);
            Material.TextFieldAssist.SetUnderlineBrush(_searchTextBox, System.Windows.Media.Brushes.Transparent);

            // TwoWay with the PropertyChanged trigger pushes every keystroke to
            // SearchingOrderCode, not just on focus loss. Clearing Text in code also resets the
            // view model value through this binding.
            var searchBinding = new System.Windows.Data.Binding("SearchingOrderCode")
            {
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            };
            _searchTextBox.SetBinding(System.Windows.Controls.TextBox.TextProperty, searchBinding);

            System.Windows.Controls.Grid.SetColumn(_searchTextBox, 0);
            searchGrid.Children.Add(_searchTextBox);

            // Clear button để reset search và ẩn search box
            var clearButton = new System.Windows.Controls.Button
            {
                Content = new PackIcon
                {
                    Kind = PackIconKind.Close,
                    Width = 16,
                    Height = 16
                },
                Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as System.Windows.Style,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#b0b0b0")!,
                Width = 28,
                Height = 28,
                ToolTip = "Xóa tìm kiếm",
                Visibility = Visibility.Collapsed
            };
            // Setting Text to empty goes through the binding to the view model and raises
            // TextChanged, which hides this button again. Focus stays in the box so typing can
            // continue.
            clearButton.Click += (s, e) => 
            { 
                _searchTextBox.Text = string.Empty; 
                _searchTextBox.Focus();
            };
            _searchTextBox.TextChanged += (s, e) => 
            { 
                // The clear button is shown only while there is text. It starts Collapsed because
                // the box starts empty.
                clearButton.Visibility = string.IsNullOrEmpty(_searchTextBox.Text) ? Visibility.Collapsed : Visibility.Visible; 
            };
            System.Windows.Controls.Grid.SetColumn(clearButton, 1);
            searchGrid.Children.Add(clearButton);

            _searchBoxContainer.Child = searchGrid;
            headerPanel.Children.Add(_searchBoxContainer);

            // Filter button (toggle search box visibility)
            _filterButton = new System.Windows.Controls.Button
            {
                Content = new PackIcon
                {
                    Kind = PackIconKind.MagnifyExpand,
                    Width = 22,
                    Height = 22
                },
                Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as System.Windows.Style,
                Foreground = new SolidColorBrush(System.Windows.Media.Colors.Yellow),
                Width = 36,
                Height = 36,
                ToolTip = "Lọc đơn hàng",
                Margin = new Thickness(4, 0, 0, 0)
            };
            _filterButton.Click += (s, e) =>
            {
                if (ViewModel != null)
                {
                    // The filter flag is flipped on the view model, and the icon kind is chosen
                    // from the new value. If the view model raises a change for this property
                    // while the page is loaded, ViewModel_PropertyChanged also calls
                    // UpdateSearchBoxVisibility. The direct call below shows the box even when no
                    // such change is raised.
                    ViewModel.IsOrderSourceFiltering = !ViewModel.IsOrderSourceFiltering;
                    ((PackIcon)_filterButton.Content).Kind = ViewModel.IsOrderSourceFiltering
                        ? PackIconKind.Magnify
                        : PackIconKind.MagnifyExpand;
                    UpdateSearchBoxVisibility();
                }
            };
            headerPanel.Children.Add(_filterButton);

            // Reload button
            _reloadIcon = new PackIcon
            {
                Kind = PackIconKind.Refresh,
                Width = 22,
                Height = 22
            };

            // The reload icon is kept in its own field so UpdateReloadButtonState can swap its
            // kind, colour and transform without recreating the button.
            _reloadButton = new System.Windows.Controls.Button
            {
                Content = _reloadIcon,
                Style = System.Windows.Application.Current.FindResource("MaterialDesignIconButton") as System.Windows.Style,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d9d9ff")), // Màu chữ
                Width = 36,
                Height = 36,
                ToolTip = "Làm mới",
                Margin = new Thickness(0, 0, 4, 0)
            };

            _reloadButton.Click += (s, e) =>
            {
                // The command runs with a null parameter. Clicks during loading are already
                // blocked by IsHitTestVisible.
                ViewModel?.RefreshOrdersCommand.Execute(null);
            };

            headerPanel.Children.Add(_reloadButton);

            // Published only once the panel is fully built. A host that reads this property gets
            // the same panel every time.
            CustomHeaderContent = headerPanel;
        }

        /// <summary>
        /// These are assigned only in CreateCustomHeaderContent and are used later by the update
        /// methods and by the DataContext handler.
        /// </summary>
        private System.Windows.Controls.Button? _reloadButton;
        private PackIcon? _reloadIcon;
        private System.Windows.Controls.Button? _filterButton;
        private Border? _searchBoxContainer;
        private System.Windows.Controls.TextBox? _searchTextBox;

        /// <summary>
        /// Update search box visibility based on _isOrderSourceFiltering
        /// </summary>
        private void UpdateSearchBoxVisibility()
        {
            if (_searchBoxContainer == null || ViewModel == null)
                return;

            if (ViewModel.IsOrderSourceFiltering)
            {
                _searchBoxContainer.Visibility = Visibility.Visible;
                // Focus moves into the box when it opens, so the user can type straight away.
                _searchTextBox?.Focus();
            }
            else
            {
                _searchBoxContainer.Visibility = Visibility.Collapsed;
                if (_searchTextBox != null)
                {
                    // Hiding the box also empties the text, and the two-way binding then clears
                    // SearchingOrderCode. This means no search filter stays active while the box
                    // is collapsed.
                    _searchTextBox.Text = string.Empty;
                }
            }
        }

        private void OrderCard_Click(object sender, MouseButtonEventArgs e)
        {
            // The card must carry its MerchantOrder in Tag. Clicks from any other sender, or from
            // a card with a different Tag, are ignored.
            if (sender is Card card && card.Tag is MerchantOrder order)
            {
                ViewModel?.NavigateToDetailCommand.Execute(order);
            }
        }

        /// <summary>
        /// Handle DatePicker CalendarOpened event to sync the calendar date and format weekday labels
        /// </summary>
        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            if (sender is DatePicker datePicker)
            {
                // Set DisplayDate to SelectedDate if available, otherwise today's date
                if (datePicker.SelectedDate.HasValue)
                {
                    // Moving DisplayDate to the selected date makes the popup open on the selected
                    // month rather than the last one shown. Without a selection, DisplayDate is
                    // left unchanged.
                    datePicker.DisplayDate = datePicker.SelectedDate.Value.Date;
                }
                
                // Wait for popup and calendar to be fully loaded
                datePicker.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new System.Action(() =>
                {
                    // Find the popup using the correct element name
                    if (datePicker.Template.FindName("PART_Popup", datePicker) is Popup popup && popup.Child != null)
                    {
                        // Find the Calendar within the popup
                        var calendar = FindVisualChildren<Calendar>(popup.Child).FirstOrDefault();
                        
                        if (calendar != null)
                        {
                            // Ensure DisplayDate and SelectedDate are properly set
                            if (datePicker.SelectedDate.HasValue)
                            {
                                var selectedDate = datePicker.SelectedDate.Value.Date;
                                calendar.DisplayDate = selectedDate;
                                // Both dates are set on the inner Calendar as well, so its view
                                // and highlighted day match the DatePicker's selection.
                                calendar.SelectedDate = selectedDate;
                            }
                        }
                        
                        // Find all TextBlocks within the popup to style them as white bold
                        var allTextBlocks = FindVisualChildren<TextBlock>(popup.Child).ToList();
                        // One brush is shared by every TextBlock and Button in the popup. This
                        // covers day numbers, headers and navigation buttons alike.
                        var calendarTextBrush = new System.Windows.Media.SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EDFF")!);
                        foreach (var tb in allTextBlocks)
                        {
                            tb.Foreground = calendarTextBrush;
                        }
                        
                        // Also style all Buttons within the popup
                        var allButtons = FindVisualChildren<System.Windows.Controls.Button>(popup.Child).ToList();
                        foreach (var button in allButtons)
                        {
                            button.Foreground = calendarTextBrush;
                        }
                        
                        // Find TextBlocks with weekday text and replace with Vietnamese
                        // The weekday headers are in the Calendar's MonthView, ordered from the calendar's first day of the week
                        // Only take the first 7 TextBlocks found (weekday headers), not day numbers
                        var weekdayTextBlocks = allTextBlocks
                            .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                            .ToList();
                        
                        // Replace exactly 7 weekday headers (T2, T3, T4, T5, T6, T7, CN)
                        if (weekdayTextBlocks.Count == 7)
                        {
                            var vietnameseWeekdays = new[] { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                            // The label array starts at Monday, while DayOfWeek numbers Sunday as
                            // 0 and Monday as 1, hence the +6 shift. For example, with
                            // FirstDayOfWeek = Monday (1), i = 0 gives (1+0+6)%7 = 0, which is
                            // "T2". With Sunday (0), i = 0 gives 6, which is "CN", and i = 1 gives
                            // 0, which is "T2".
                            var firstDay = (int)datePicker.FirstDayOfWeek;
                            for (int i = 0; i < 7; i++)
                            {
                                weekdayTextBlocks[i].Text = vietnameseWeekdays[(firstDay + i + 6) % 7];
                            }
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Helper method to find all visual children of a specific type in the visual tree
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            // This walk is depth-first and pre-order, and it runs lazily as the caller enumerates.
            // Each match is yielded before its descendants are searched, and a match is itself
            // searched further, so nested elements of the same type are found too. A node with no
            // children yields nothing.
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                if (child is T result)
                {
                    yield return result;
                }
                
                // Recursively search children
                foreach (var childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }
}
