using System;
using System.Collections.Generic;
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
    /// Trang Danh sách phiếu nhập hàng
    /// </summary>
    public partial class DanhSachPhieuNhapHangPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig, INavigatablePage
    {
        private DanhSachPhieuNhapHangPageVM? _viewModel;
        private readonly IInventoryService _inventoryService;

        #region Header Configuration

        public bool ShowHeader => true;
        public string HeaderTitle => "Phiếu nhập hàng";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        #endregion

        #region Constructor

        public DanhSachPhieuNhapHangPage(IInventoryService inventoryService)
        {
            InitializeComponent();

            // Service được inject qua DI container
            _inventoryService = inventoryService;
        }

        #endregion

        #region Lifecycle Methods

        /// <summary>
        /// Khởi tạo ViewModel với PageNavigationService
        /// </summary>
        public void Initialize(IPageNavigationService nav)
        {
            _viewModel = new DanhSachPhieuNhapHangPageVM(_inventoryService, nav);
            DataContext = _viewModel;
            // The task is discarded, so the list loads in the background; a failure inside
            // LoadAsync is not observed here.
            _ = _viewModel.LoadAsync();
        }

        /// <summary>
        /// Gọi khi navigate back
        /// </summary>
        public void OnNavigatedBack()
        {
            _viewModel?.OnNavigatedBack();
        }

        /// <summary>
        /// The navigation service calls this when the page is shown, also on GoBack from the
        /// receipt detail; the list is fetched again only when the detail asked for it.
        /// </summary>
        public void OnNavigatedTo(object? parameter)
        {
            OnNavigatedBack();
        }

        #endregion

        #region DatePicker Customize
        /// <summary>
        /// Runs on every opening of the calendar popup; the popup content is rebuilt or reused by
        /// WPF, so colours and labels are applied again each time.
        /// </summary>
        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            DatePicker datePicker = (DatePicker)sender;

            // Bắt buộc gán thẳng cho lịch tháng hiển thị đúng DisplayDate
            if (datePicker.SelectedDate.HasValue)
            {
                datePicker.DisplayDate = datePicker.SelectedDate.Value.Date;
            }

            // Luôn dùng BeginInvoke ở mức độ ưu tiên Loaded để đảm bảo giao diện đã sẵn sàng 100% trước khi đổ màu
            datePicker.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                Popup? popup = datePicker.Template.FindName("PART_Popup", datePicker) as Popup;
                // Nothing to style if the template has no popup or it has no content yet.
                if (popup?.Child is null) return;

                // Cập nhật lại DisplayDate và SelectedDate một lần nữa trên lịch trong popup
                var calendar = FindVisualChildren<Calendar>(popup.Child).FirstOrDefault();
                if (calendar != null)
                {
                    if (datePicker.SelectedDate.HasValue)
                    {
                        DateTime dt = datePicker.SelectedDate.Value.Date;
                        calendar.DisplayDate = dt;
                        calendar.SelectedDate = dt;
                    }
                }

                SolidColorBrush lightBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EDFF"));
                foreach (var tb in FindVisualChildren<TextBlock>(popup.Child))
                {
                    tb.Foreground = lightBrush;
                }
                foreach (var btn in FindVisualChildren<Button>(popup.Child))
                {
                    btn.Foreground = lightBrush;
                }

                // Monday-first names; the header cells from left to right start at the picker's
                // first day of week.
                string[] vietnameseDays = { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                // Day headers are picked as short non-numeric texts; day numbers parse as int, and
                // longer texts such as the month title are excluded.
                var dayNameTbs = FindVisualChildren<TextBlock>(popup.Child)
                                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                                    .ToList();
                // Renaming only when exactly seven match avoids writing labels onto the wrong
                // cells if other short texts appear in the tree.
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
        /// Depth-first, parent before its descendants, so results follow visual order; the sequence
        /// is lazy and walks the tree again on each enumeration.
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
