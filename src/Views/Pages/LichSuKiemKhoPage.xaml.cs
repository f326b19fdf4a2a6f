/*
 * Shows the inventory-check history page and adds horizontal scrolling and calendar restyling on
 * top of it. Initialize builds the view model from the injected inventory service and the
 * navigation service, binds it, and starts loading without awaiting. Holding Shift turns the
 * vertical wheel into horizontal scrolling through PreviewMouseWheel. A window message hook,
 * attached on Loaded and removed on Unloaded, turns tilt-wheel messages into horizontal scrolling
 * of the ScrollViewer under the mouse. Each time a date picker's calendar opens, it jumps to the
 * selected date and its text and weekday headers are restyled.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ralvelia.Views.Pages
{
    public partial class LichSuKiemKhoPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// Stays null until Initialize runs, so bindings have no DataContext before then.
        /// </summary>
        private LichSuKiemKhoPageVM _viewModel = null!;
        private readonly IInventoryService _inventoryService;
        private const int WM_MOUSEHWHEEL = 0x020E;
        /// <summary>
        /// Non-null exactly while the hook is attached, which lets attach and detach pair up.
        /// </summary>
        private System.Windows.Interop.HwndSource? _hwndSource;

        // Header
        public bool ShowHeader => true;
        public string HeaderTitle => "Lịch sử kiểm kho";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public LichSuKiemKhoPage(IInventoryService inventoryService)
        {
            InitializeComponent();
            _inventoryService = inventoryService;
            Loaded += (_, _) => AttachHorizontalWheelHook();
            Unloaded += (_, _) => DetachHorizontalWheelHook();
        }

        private void TableScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Without overflow or Shift, the event passes through and normal vertical scrolling
            // happens.
            if (sender is not ScrollViewer scrollViewer || scrollViewer.ScrollableWidth <= 0) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == 0) return;

            // Delta is subtracted, so wheel-up (+120) at offset 300 moves left to 180.
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        private void AttachHorizontalWheelHook()
        {
            // Loaded can fire again when the page re-enters the tree, and this guard stops WndProc
            // being added twice.
            if (_hwndSource != null) return;
            // FromVisual gives null when the page is not connected to a window, and then no hook
            // is added.
            _hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            _hwndSource?.AddHook(WndProc);
        }

        private void DetachHorizontalWheelHook()
        {
            // Clearing the field lets a later Loaded attach again.
            _hwndSource?.RemoveHook(WndProc);
            _hwndSource = null;
        }

        private nint WndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
        {
            // The hook sees every message of the window, so everything except a visible page's
            // tilt messages returns with handled left false.
            if (msg != WM_MOUSEHWHEEL || !IsVisible) return nint.Zero;

            var scrollViewer = FindTableScrollViewerUnderMouse();
            if (scrollViewer == null) return nint.Zero;

            // The high word of wParam is the signed tilt delta, and the short cast keeps its sign:
            // high word 0xFF88 gives -120. A positive value (tilt right) increases the offset.
            int delta = (short)((wParam.ToInt64() >> 16) & 0xFFFF);
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + delta);
            handled = true;
            return nint.Zero;
        }

        private ScrollViewer? FindTableScrollViewerUnderMouse()
        {
            // Walks up from the element under the mouse and stops at this page, so only
            // ScrollViewers inside it qualify. Non-visual elements such as text content have only
            // a logical parent.
            for (DependencyObject? current = Mouse.DirectlyOver as DependencyObject;
                 current != null && !ReferenceEquals(current, this);
                 current = current is Visual or System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(current)
                     : LogicalTreeHelper.GetParent(current))
            {
                // The innermost ancestor with horizontal overflow wins.
                if (current is ScrollViewer { ScrollableWidth: > 0 } scrollViewer)
                {
                    return scrollViewer;
                }
            }

            return null;
        }

        public void Initialize(IPageNavigationService nav)
        {
            _viewModel = new LichSuKiemKhoPageVM(_inventoryService, nav);
            DataContext = _viewModel;
            // The task is discarded, so exceptions from loading are not observed here.
            _ = _viewModel.LoadAsync(); // Fire-and-forget cho Initialize (sync method)
        }

        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            var datePicker = (DatePicker)sender;

            // Mở ở ngày/tháng/năm của giá trị đã chọn.
            if (datePicker.SelectedDate.HasValue)
            {
                var d = datePicker.SelectedDate.Value.Date;
                datePicker.DisplayDate = d;
            }

            // Đổi màu chữ và nhãn ngày trong tuần (T2..CN) sau khi popup mở.
            datePicker.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                var popup = datePicker.Template.FindName("PART_Popup", datePicker) as Popup;
                if (popup?.Child == null) return;

                var calendar = FindVisualChildren<Calendar>(popup.Child).FirstOrDefault();
                if (calendar != null && datePicker.SelectedDate.HasValue)
                {
                    // Đặt DisplayDate TRƯỚC khi SelectedDate để calendar không bị reset do binding
                    // DatePickerCalendar DisplayDate TwoWay bind ngược lại DisplayDate.
                    var d = datePicker.SelectedDate.Value.Date;
                    calendar.DisplayDate = d;
                    calendar.SelectedDate = d;
                }

                var calendarTextBrush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString("#E8EDFF"));

                foreach (var text in FindVisualChildren<TextBlock>(popup.Child))
                    text.Foreground = calendarTextBrush;

                foreach (var button in FindVisualChildren<Button>(popup.Child))
                    button.Foreground = calendarTextBrush;

                // Đổi text các header ngày (T2..T7 + ô chủ nhật CN).
                var days = new[] { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                // Weekday headers are taken to be short non-numeric TextBlocks, and the numeric
                // day cells are excluded.
                var dayHeaders = FindVisualChildren<TextBlock>(popup.Child)
                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                    .ToList();

                // Renaming happens only with exactly seven matches, so stray short texts cannot
                // shift the labels.
                if (dayHeaders.Count == 7)
                {
                    for (int i = 0; i < 7; i++)
                    {
                        // days starts at Monday while DayOfWeek has Sunday=0, hence the +6:
                        // FirstDayOfWeek Monday (1) gives index 0, "T2"; Sunday (0) gives 6, "CN".
                        dayHeaders[i].Text = days[((int)datePicker.FirstDayOfWeek + i + 6) % 7];
                    }
                }
            }));
        }

        /// <summary>
        /// Depth-first and lazy, excluding obj itself but including matches nested inside other
        /// matches.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T typed)
                    yield return typed;

                foreach (var nested in FindVisualChildren<T>(child))
                    yield return nested;
            }
        }
    }
}
