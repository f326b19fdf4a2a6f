using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Page for displaying detailed view of a single order record.
    /// Implements INavigatablePage to support navigation with parameters.
    /// </summary>
    public partial class Detail : UserControl, INavigatablePage<DetailNavigationParameter>, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        #region IComponentHeaderConfig Implementation

        /// <summary>
        /// Detail page shows header.
        /// </summary>
        public bool ShowHeader => true;

        /// <summary>
        /// Header title for Detail page.
        /// </summary>
        public string? HeaderTitle => "Chi Tiết Đơn Hàng";

        /// <summary>
        /// Custom header content (none).
        /// </summary>
        public UIElement? CustomHeaderContent => null;

        /// <summary>
        /// Detail page shows back button.
        /// </summary>
        public bool ShowBackButton => true;

        /// <summary>
        /// Detail page CanGoBack - always returns true.
        /// </summary>
        public bool CanGoBack => true;

        /// <summary>
        /// Khi trang chi tiết bị pop khỏi back stack, trả về giá trị ForceReloadOnBack
        /// của view model để quyết định có tải lại trang trước hay không.
        /// </summary>
        public bool ShouldForceReloadOnBack => _viewModel.ForceReloadOnBack;

        /// <summary>
        /// Detail page shows bottom tab navigation by default.
        /// Set to false when navigated from CustomerAnalysisDetail page.
        /// </summary>
        public bool ShowBottomTab { get; set; } = true;

        #endregion

        #region Breakpoint Constants

        /// <summary>
        /// Screen width threshold for side-by-side button layout.
        /// Below this width buttons will stack vertically in two rows.
        /// </summary>
        private const double WideLayoutBreakpoint = 1400;

        #endregion

        #region Private Fields

        /// <summary>
        /// View model instance for Detail page.
        /// </summary>
        private readonly ViewModels.PageViewModels.DetailPageVM _viewModel;

        /// <summary>
        /// Set on Unloaded, cancelled on Loaded. Scopes the fire-and-forget
        /// debounce Task started in OnDetailUnloaded so it can't stop the timers
        /// after the page has been loaded again.
        /// </summary>
        private System.Threading.CancellationTokenSource _unloadStopCts;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor that initializes the Detail page and sets up data context.
        /// </summary>
        /// <param name="navigationService">Optional navigation service passed to the view model.</param>
        public Detail(IPageNavigationService? navigationService = null)
        {
            InitializeComponent();

            // Resolve services from App.ServiceProvider
            var orderService = App.ServiceProvider?.GetRequiredService<IOrderService>();
            var printerService = App.ServiceProvider?.GetService<IPrinterService>();
            var labelPrinterService = App.ServiceProvider?.GetService<ILabelPrinterService>();

            // Create and set the view model
            _viewModel = new ViewModels.PageViewModels.DetailPageVM(
                orderService,
                navigationService,
                printerService,
                labelPrinterService);
            this.DataContext = _viewModel;

            // Stop non-essential polling timers while the page is hidden.
            this.Loaded += OnDetailLoaded;
            this.Unloaded += OnDetailUnloaded;
        }

        #endregion

        #region INavigatablePage Implementation

        /// <summary>
        /// Called when the page is navigated to with a typed parameter.
        /// </summary>
        /// <param name="parameter">Navigation parameter for Detail page.</param>
        public void OnNavigatedTo(DetailNavigationParameter parameter)
        {
            // When navigated from CustomerAnalysisDetail, hide bottom tab navigation
            if (parameter?.SourcePage == "CustomerAnalysisDetail")
            {
                // The flag is only ever set to false here, never back to true, so an instance that
                // was opened from that source keeps the bottom tab hidden.
                ShowBottomTab = false;
            }
            _viewModel.LoadOrder(parameter);
        }

        #endregion

        #region Polling Timer Lifecycle

        /// <summary>
        /// Only the pending stop is cancelled here; timers already stopped by an earlier unload are
        /// not restarted.
        /// </summary>
        private void OnDetailLoaded(object sender, RoutedEventArgs e)
        {
            // Cancel the debounced stop from OnDetailUnloaded in case the page
            // was re-entered within the 300ms window.
            _unloadStopCts?.Cancel();
        }

        /// <summary>
        /// Stops polling and countdown timers when the page is not visible.
        /// These timers serve no purpose while the user is on a different page.
        /// Debounced ~300ms via fire-and-forget Task.Run + Task.Delay so that
        /// brief transient Unloaded events don't pause the timers.
        /// </summary>
        private void OnDetailUnloaded(object sender, RoutedEventArgs e)
        {
            // Cancel any prior pending stop so rapid dismiss/reopen keeps only
            // the latest Unloaded's debounced stop active.
            _unloadStopCts?.Cancel();
            // Each Unloaded gets its own source, and the task holds its own copy in cts. A later
            // Unloaded can then replace the field without the earlier task reading the new token.
            _unloadStopCts = new System.Threading.CancellationTokenSource();
            var cts = _unloadStopCts;

            // The stop is delayed by 300 ms and runs only if the page is still unloaded then. A
            // quick Unloaded followed by Loaded, as when the page is re-parented, leaves the
            // polling and countdown running.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(300, cts.Token);
                    // The timers belong to the view model on the UI thread, and IsLoaded must be
                    // read there, so the check and the stop are marshalled back through the
                    // dispatcher.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // Re-check actual visibility — if Unloaded was a transient
                        // event and Loaded fired back already, skip.
                        if (!this.IsLoaded)
                        {
                            _viewModel.StopDeliveryPolling();
                            _viewModel.StopComboCountdownTimer();
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                    // OnDetailLoaded re-fired within the debounce window — stop cancelled.
                }
            });
        }

        #endregion

        #region Off-screen Share Capture

        /// <summary>
        /// Chia sẻ đơn hàng: chụp trực tiếp phần thẻ chi tiết đơn hàng (OrderDetailCard)
        /// bằng RenderTargetBitmap — không cần bitmap trung gian.
        /// Các section ẩn bằng Visibility=Collapsed (bound) tự bỏ qua khi measure/arrange.
        /// </summary>
        private void OnShareOrderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Chụp trực tiếp OrderDetailCard — đã chứa đầy đủ nội dung chi tiết đơn hàng
                FrameworkElement? cardElement = FindName("OrderDetailCard") as FrameworkElement;
                // A card that has not been laid out or is collapsed has zero size, and
                // RenderTargetBitmap cannot take a zero dimension, so nothing is saved and no
                // error is shown.
                if (cardElement == null || cardElement.ActualWidth <= 0 || cardElement.ActualHeight <= 0)
                    return;

                // Đảm bảo layout đã được update trước khi chụp
                cardElement.UpdateLayout();

                // The sizes are rounded up so fractional layout sizes do not cut off the last
                // pixel row or column. For example, 412.3 becomes 413.
                var renderWidth = (int)Math.Ceiling(cardElement.ActualWidth);
                var renderHeight = (int)Math.Ceiling(cardElement.ActualHeight);

                // At 96 DPI one device-independent unit is one pixel, so the image matches the
                // on-screen layout size.
                var renderBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    renderWidth, renderHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                // The card is rendered before the save dialog opens, so the image shows the card
                // as it is at the click, even if it changes while the dialog is open.
                renderBitmap.Render(cardElement);

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PNG Image (*.png)|*.png",
                    FileName = $"chi-tiet-don-{_viewModel.MerchantOrderObj?.displayOrderId ?? "order"}.png"
                };
                // Closing or cancelling the dialog returns null or false, and either one ends the
                // share without writing a file.
                if (saveDialog.ShowDialog() != true)
                    return;

                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderBitmap));
                // FileMode.Create overwrites a file that is already there. The dialog's own
                // overwrite prompt is the only confirmation the user gets.
                using (var stream = new System.IO.FileStream(
                    saveDialog.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    encoder.Save(stream);
                }

                // Shell execute opens the PNG in the viewer registered for it. If that fails after
                // the file is saved, the error box still appears even though the file exists.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = saveDialog.FileName,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Không thể chụp/chia sẻ ảnh đơn hàng: {ex.Message}",
                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Chia sẻ QR xuất hoá đơn — chụp InvoiceQrCaptureArea.
        /// </summary>
        private void OnShareInvoiceQrClick(object sender, RoutedEventArgs e)
        {
            ShareQrCaptureArea("InvoiceQrCaptureArea", "qr-xuat-hoa-don");
        }

        /// <summary>
        /// Chia sẻ QR đánh giá — chụp FeedbackQrCaptureArea.
        /// </summary>
        private void OnShareFeedbackQrClick(object sender, RoutedEventArgs e)
        {
            ShareQrCaptureArea("FeedbackQrCaptureArea", "qr-danh-gia");
        }

        /// <summary>
        /// Chia sẻ QR tích điểm — chụp LoyaltyQrCaptureArea.
        /// </summary>
        private void OnShareLoyaltyQrClick(object sender, RoutedEventArgs e)
        {
            ShareQrCaptureArea("LoyaltyQrCaptureArea", "qr-tich-diem");
        }

        /// <summary>
        /// Chụp một Border QR (capture area) thành PNG, lưu rồi mở file đã lưu.
        /// </summary>
        private void ShareQrCaptureArea(string captureAreaName, string fileNamePrefix)
        {
            // This follows the same capture, save and open steps as the order card, but with a
            // prefix supplied by the caller and its own error text.
            try
            {
                FrameworkElement? captureArea = FindName(captureAreaName) as FrameworkElement;
                if (captureArea == null || captureArea.ActualWidth <= 0 || captureArea.ActualHeight <= 0)
                    return;

                captureArea.UpdateLayout();

                var renderWidth = (int)Math.Ceiling(captureArea.ActualWidth);
                var renderHeight = (int)Math.Ceiling(captureArea.ActualHeight);

                var renderBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    renderWidth, renderHeight, 96, 96,
                    System.Windows.Media.PixelFormats.Pbgra32);
                renderBitmap.Render(captureArea);

                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PNG Image (*.png)|*.png",
                    FileName = $"{fileNamePrefix}-{_viewModel.MerchantOrderObj?.displayOrderId ?? "order"}.png"
                };
                if (saveDialog.ShowDialog() != true)
                    return;

                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderBitmap));
                using (var stream = new System.IO.FileStream(
                    saveDialog.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    encoder.Save(stream);
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = saveDialog.FileName,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Không thể chụp/chia sẻ mã QR: {ex.Message}",
                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region DatePicker

        /// <summary>
        /// When the DatePicker opens:
        /// 1. Force calendar DisplayDate to the ORDER date (not today's month).
        /// 2. Explicitly set the lavender foreground on all Calendar/DatePicker
        ///    text elements inside the popup, overriding WPF's inherited dark color.
        /// </summary>
        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            var datePicker = (DatePicker)sender;

            // 1. Set DisplayDate BEFORE the calendar renders so it opens to the order month
            if (datePicker.SelectedDate.HasValue)
            {
                // This runs before the popup draws, so the calendar opens on the month of the
                // selected date instead of the current month.
                datePicker.DisplayDate = datePicker.SelectedDate.Value.Date;
            }

            // 2. Defer color application so the popup visual tree is fully built
            datePicker.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Loaded,
                new Action(() =>
                {
                    var popup = datePicker.Template.FindName("PART_Popup", datePicker) as Popup;
                    // The template may have no popup, or it may not be built yet; in that case no
                    // colour or translation is applied this time.
                    if (popup?.Child == null) return;

                    // Update the Calendar's DisplayDate + SelectedDate to match the picker.
                    // This ensures the month heading and highlighted day
                    // match what the user sees in the DatePicker textbox.
                    var innerCalendar = FindVisualChildren<Calendar>(popup.Child).FirstOrDefault();
                    if (innerCalendar != null && datePicker.SelectedDate.HasValue)
                    {
                        var pickerDate = datePicker.SelectedDate.Value.Date;
                        innerCalendar.DisplayDate = pickerDate;
                        innerCalendar.SelectedDate = pickerDate;
                    }

                    var lavender = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E8EDFF"));

                    // Only style Calendar-native elements — TextBlock (headers/day numbers)
                    // and Button (prev/next arrows). NO Border or Rectangle: those are also
                    // used for day-cell backgrounds and hover highlights, so coloring them
                    // would turn all date cells lavender.
                    foreach (var tb in FindVisualChildren<TextBlock>(popup.Child))
                        tb.Foreground = lavender;

                    foreach (var btn in FindVisualChildren<Button>(popup.Child))
                        btn.Foreground = lavender;

                    var allTextBlocks = FindVisualChildren<TextBlock>(popup.Child).ToList();

                    // Translate weekday header names ("Mo", "Tu"… "Su") to Vietnamese
                    string[] vnDay = { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                    // Day numbers parse as integers and so are left out. Any other text of up to 2
                    // characters counts as a weekday header, including an empty TextBlock.
                    var weekdayTextBlocks = allTextBlocks
                        .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                        .ToList<TextBlock>();

                    // Weekday names are replaced only when exactly 7 candidates are found, so an
                    // extra empty text block means no translation at all. The headers start at
                    // the picker's first day of week.
                    if (weekdayTextBlocks.Count == 7)
                    {
                        for (int i = 0; i < 7; i++)
                            weekdayTextBlocks[i].Text = vnDay[((int)datePicker.FirstDayOfWeek + i + 6) % 7];
                    }

                    // Translate month+year header (e.g. "June 2026" → "Tháng 6 2026")
                    string[] viMonths = { "Tháng 1","Tháng 2","Tháng 3","Tháng 4",
                                          "Tháng 5","Tháng 6","Tháng 7","Tháng 8",
                                          "Tháng 9","Tháng 10","Tháng 11","Tháng 12" };
                    string[] enMonths = { "January","February","March","April",
                                          "May","June","July","August",
                                          "September","October","November","December" };
                    foreach (var tb in allTextBlocks)
                    {
                        for (int i = 0; i < 12; i++)
                        {
                            // Only titles that start with an English month name are rewritten, and
                            // the first match ends the loop, so the year stays as it was. For
                            // example, "June 2026" becomes "Tháng 6 2026".
                            if (tb.Text.StartsWith(enMonths[i], StringComparison.OrdinalIgnoreCase))
                            {
                                tb.Text = tb.Text.Replace(enMonths[i], viMonths[i]);
                                break;
                            }
                        }
                    }
                }));
        }

        /// <summary>
        /// Recursively finds all visual children of a given type.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            // This is a depth-first, lazy search: each match is yielded before its own
            // descendants, in child-index order.
            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T t) yield return t;
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        #endregion

        #region Responsive Button Layout

        /// <summary>
        /// Reflows the two button groups between a wide single-row layout
        /// and a narrow two-row layout based on available screen width.
        ///
        /// Wide  (>= WideLayoutBreakpoint): buttons sit side-by-side in one row,
        ///   left group anchored left, right group anchored right.
        /// Narrow (< WideLayoutBreakpoint): two rows, each filling the full width
        ///   with buttons packed to the left.
        /// </summary>
        private void TopButtonsGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (TopButtonsGrid == null) return;

            // The width checked is the grid's own width, not the window's, and a width of exactly
            // 1400 counts as wide.
            if (TopButtonsGrid.ActualWidth >= WideLayoutBreakpoint)
            {
                // --- Wide layout: 3-column single row ---
                TopButtonsGrid.RowDefinitions[0].Height = GridLength.Auto;
                TopButtonsGrid.RowDefinitions[1].Height = new GridLength(0);

                // Restore 3-column layout
                while (TopButtonsGrid.ColumnDefinitions.Count < 3)
                    TopButtonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TopButtonsGrid.ColumnDefinitions[0].Width = GridLength.Auto;
                TopButtonsGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                TopButtonsGrid.ColumnDefinitions[2].Width = GridLength.Auto;

                // Left group
                Grid.SetRow(PrintButtonsBorder, 0);
                Grid.SetColumn(PrintButtonsBorder, 0);
                PrintButtonsBorder.Margin = new Thickness(0);

                // Right group
                Grid.SetRow(ActionButtonsBorder, 0);
                Grid.SetColumn(ActionButtonsBorder, 2);
                ActionButtonsBorder.Margin = new Thickness(0);

                PrintButtonsPanel.HorizontalAlignment = HorizontalAlignment.Left;
                ActionButtonsPanel.HorizontalAlignment = HorizontalAlignment.Right;
            }
            else
            {
                // --- Narrow layout: 1-column stacked rows ---
                TopButtonsGrid.RowDefinitions[0].Height = GridLength.Auto;
                TopButtonsGrid.RowDefinitions[1].Height = GridLength.Auto;

                // Keep only 1 column
                while (TopButtonsGrid.ColumnDefinitions.Count > 1)
                    TopButtonsGrid.ColumnDefinitions.RemoveAt(TopButtonsGrid.ColumnDefinitions.Count - 1);

                TopButtonsGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);

                // Top row — print buttons
                Grid.SetRow(PrintButtonsBorder, 0);
                Grid.SetColumn(PrintButtonsBorder, 0);
                // The bottom margin of 6 puts a gap between the two stacked rows. The wide layout
                // sets it back to 0.
                PrintButtonsBorder.Margin = new Thickness(0, 0, 0, 6);

                // Bottom row — action buttons
                Grid.SetRow(ActionButtonsBorder, 1);
                Grid.SetColumn(ActionButtonsBorder, 0);
                ActionButtonsBorder.Margin = new Thickness(0);

                PrintButtonsPanel.HorizontalAlignment = HorizontalAlignment.Left;
                ActionButtonsPanel.HorizontalAlignment = HorizontalAlignment.Left;
            }
        }

        #endregion

        #region Invoice Info Modal

        /// <summary>
        /// A click on the dimmed backdrop closes the invoice info modal through the view model
        /// command, the same way the modal's own close does.
        /// </summary>
        private void InvoiceInfoBackdrop_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _viewModel.CloseInvoiceInfoModalCommand.Execute(null);
        }

        #endregion
    }
}
