using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    /// <summary>
    /// Trang Sổ công nợ - hiển thị danh sách hóa đơn bán hàng có trạng thái nợ.
    /// </summary>
    public partial class DebtLedgerPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly IDebtService _debtService;
        private IPageNavigationService? _nav;

        #region Header Configuration

        public bool ShowHeader => true;
        public string HeaderTitle => "Sổ công nợ";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        #endregion

        #region Constructors

        public DebtLedgerPage(IDebtService debtService)
        {
            InitializeComponent();
            _debtService = debtService;

            // No DataContext until the page is navigated to
            DataContext = null;
        }

        #endregion

        #region Navigation & Lifecycle Methods

        public void SetNavigationService(IPageNavigationService navigationService)
        {
            _nav = navigationService;
        }

        /// <summary>
        /// Khởi tạo hoặc nạp lại ViewModel của trang khi NavigateTo.
        /// Parameter truyền vào phải là TaiQuanPageVM.
        /// </summary>
        public void OnNavigatedTo(object parameter)
        {
            // Without a navigation service the ViewModel cannot be built, so navigation is ignored
            // until SetNavigationService has been called.
            if (_nav == null) return;

            // Lấy TaiQuanPageVM từ parameter truyền vào
            var taiQuanVM = parameter as TaiQuanPageVM;
            // A parameter of any other type leaves the current DataContext unchanged.
            if (taiQuanVM == null) return;

            // Tạo một instance ViewModel mới gắn với trang navigation này
            DataContext = new DebtLedgerPageVM(_debtService, _nav, taiQuanVM);

            // Removing before adding keeps exactly one subscription even when the page is
            // navigated to many times.
            IsVisibleChanged -= DebtLedgerPage_IsVisibleChanged;
            IsVisibleChanged += DebtLedgerPage_IsVisibleChanged;

            // IsVisibleChanged does not fire if the page is already visible, so the first load is
            // triggered directly.
            if (DataContext is DebtLedgerPageVM vm)
            {
                vm.OnPageVisible();
            }
        }

        /// <summary>
        /// Sự kiện được gọi mỗi khi Page hiển thị lên (hoặc ẩn đi),
        /// báo cho ViewModel khi trang hiển thị trở lại.
        /// </summary>
        private void DebtLedgerPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hiding the page also raises the event; only becoming visible should refresh.
            if (IsVisible)
            {
                if (DataContext is DebtLedgerPageVM vm)
                {
                    vm.OnPageVisible();
                }
            }
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Xử lý sự kiện cuộn danh sách để trigger LoadMoreCommand (Infinite Scroll)
        /// </summary>
        private void ListScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer && DataContext is DebtLedgerPageVM vm)
            {
                // Nếu đã cuộn đến đáy (còn cách dưới đáy tối đa 80px) -> Tiến hành tải thêm
                if (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 80)
                {
                    vm.LoadMoreCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Đồng bộ ngày đang chọn và tùy biến giao diện lịch khi DatePicker bật lên.
        /// </summary>
        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            DatePicker datePicker = (DatePicker)sender;

            // Moves the month shown to the selected date instead of the last browsed month.
            if (datePicker.SelectedDate.HasValue)
            {
                datePicker.DisplayDate = datePicker.SelectedDate.Value.Date;
            }

            // Deferred to Loaded priority so the popup's Calendar exists before it is searched and
            // restyled.
            datePicker.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                Popup? popup = datePicker.Template.FindName("PART_Popup", datePicker) as Popup;
                if (popup?.Child is null) return;

                // The full name separates the WPF control from System.Globalization.Calendar,
                // which is also imported here.
                var calendar = FindVisualChildren<System.Windows.Controls.Calendar>(popup.Child).FirstOrDefault();
                if (calendar != null)
                {
                    if (datePicker.SelectedDate.HasValue)
                    {
                        DateTime dt = datePicker.SelectedDate.Value.Date;
                        // Set again on the inner Calendar because the popup's calendar may not yet
                        // reflect the picker's DisplayDate.
                        calendar.DisplayDate = dt;
                        calendar.SelectedDate = dt;
                    }
                }

                // Đổi text và màu sắc nhãn lịch sang tiếng Việt/sáng
                SolidColorBrush lightBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EDFF"));
                foreach (var tb in FindVisualChildren<TextBlock>(popup.Child))
                {
                    tb.Foreground = lightBrush;
                }
                foreach (var btn in FindVisualChildren<Button>(popup.Child))
                {
                    btn.Foreground = lightBrush;
                }

                // Monday-first names; the header columns start at the picker's first day of week.
                string[] vietnameseDays = { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                // Short non-numeric texts are taken as weekday headers; numeric day cells are
                // excluded by the int parse.
                var dayNameTbs = FindVisualChildren<TextBlock>(popup.Child)
                                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                                    .ToList();
                // Only exactly seven matches are treated as the header row; otherwise labels are
                // left unchanged.
                if (dayNameTbs.Count == 7)
                {
                    for (int i = 0; i < 7; i++)
                    {
                        dayNameTbs[i].Text = vietnameseDays[((int)datePicker.FirstDayOfWeek + i + 6) % 7];
                    }
                }
            }));
        }

        /// <summary>
        /// Helper duyệt cây hiển thị VisualTreeHelper.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is T t)
                {
                    yield return t;
                }
                foreach (T childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
        #endregion
    }
}
