/*
 * Hosts a page whose data comes from a DanhSachPhieuNhapHangPageVM. Initialize builds that view
 * model from the injected inventory service and the navigation service, then sets it as the
 * DataContext. OnNavigatedBack does nothing until Initialize has run, because the view model is
 * null before then. The rest of the code restyles a DatePicker's calendar popup each time it
 * opens: it moves the shown month to the chosen date, recolors text and buttons, and relabels the
 * weekday headers, finding each element with a recursive visual-tree search.
 */
using Ralvelia.Services;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ralvelia.Views.Pages
{
    public partial class DanhSachPhieuNhapHangPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private DanhSachPhieuNhapHangPageVM? _viewModel;
        private readonly IInventoryService _inventoryService;

        /// <summary>
        /// These are fixed answers to the shell's header and bottom-tab queries: show the header
        /// with its title and back button, use no custom header content, and show no bottom tab.
        /// </summary>
        public bool ShowHeader => true;
        public string HeaderTitle => "Phiếu nhập hàng";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public DanhSachPhieuNhapHangPage(IInventoryService inventoryService)
        {
            InitializeComponent();
            _inventoryService = inventoryService;
        }

        public void Initialize(IPageNavigationService nav)
        {
            _viewModel = new DanhSachPhieuNhapHangPageVM(_inventoryService, nav);
            DataContext = _viewModel;
            // The returned task is not awaited, so Initialize returns while loading continues, and
            // the bound view model fills in later.
            _viewModel.LoadAsync();
        }

        public void OnNavigatedBack()
        {
            _viewModel?.OnNavigatedBack();
        }

        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            var datePicker = (DatePicker)sender;
            if (datePicker.SelectedDate.HasValue)
                datePicker.DisplayDate = datePicker.SelectedDate.Value.Date;

            // The work is queued at Loaded priority so that it runs after the dispatcher's pending
            // layout and render work for the opened popup, when its visual tree can be searched.
            datePicker.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                // If the template has no popup part, or the popup has no content yet, nothing is
                // restyled.
                if (datePicker.Template.FindName("PART_Popup", datePicker) is not System.Windows.Controls.Primitives.Popup popup || popup.Child == null) return;

                var calendar = FindVisualChildren<Calendar>(popup.Child).FirstOrDefault();
                if (calendar != null && datePicker.SelectedDate.HasValue)
                {
                    var sel = datePicker.SelectedDate.Value.Date;
                    calendar.DisplayDate = sel;
                    calendar.SelectedDate = sel;
                }

                var primaryBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EDFF")!);

                foreach (var tb in FindVisualChildren<TextBlock>(popup.Child))
                    tb.Foreground = primaryBrush;

                foreach (var btn in FindVisualChildren<Button>(popup.Child))
                    btn.Foreground = primaryBrush;

                string[] viNames = ["T2", "T3", "T4", "T5", "T6", "T7", "CN"];
                // Day numbers parse as integers and are dropped, so the remaining short texts are
                // taken as the weekday headers in visual order. An empty TextBlock also passes
                // this filter.
                var dayHeaders = FindVisualChildren<TextBlock>(popup.Child)
                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                    .ToList();

                // Any count other than seven, such as one extra short label, leaves every header
                // unchanged instead of shifting the labels.
                if (dayHeaders.Count == 7)
                {
                    for (int i = 0; i < 7; i++)
                        dayHeaders[i].Text = viNames[i];
                }
            }));
        }

        /// <summary>
        /// The walk is depth-first, pre-order and lazy: a matching node is yielded before its own
        /// descendants. If child A holds B and sibling C follows, and all three match, the order is
        /// A, B, C.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(obj, i);
                if (child is T t)
                    yield return t;
                foreach (var descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }
    }
}
