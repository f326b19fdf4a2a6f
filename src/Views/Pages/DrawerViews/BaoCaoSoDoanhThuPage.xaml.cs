/*
 * Backs a report page whose only logic customises DatePicker popups. On opening, the picker is
 * moved to its selected date. Once the popup's visuals exist, the inner Calendar is synced to that
 * date, its text and buttons are recoloured, and its weekday headers are relabelled. A recursive
 * visual-tree search locates every element involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Views.Pages.DrawerViews
{
    public partial class BaoCaoSoDoanhThuPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Báo cáo sổ bán hàng";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public BaoCaoSoDoanhThuPage(BaoCaoSoDoanhThuVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            var pickerInstance = (DatePicker)sender;
            if (pickerInstance.SelectedDate != null)
            {
                // Set before the popup renders so the calendar opens on the selected date's month.
                pickerInstance.DisplayDate = pickerInstance.SelectedDate.Value.Date;
            }

            // Deferred to Loaded priority because the popup's visual tree is not yet built when
            // CalendarOpened fires.
            pickerInstance.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                var popup = pickerInstance.Template.FindName("PART_Popup", pickerInstance) as System.Windows.Controls.Primitives.Popup;
                // A template lacking this part, or an empty popup, skips all styling below.
                if (popup?.Child == null) return;

                var calendar = FindVisualChildren<Calendar>(popup.Child).FirstOrDefault();
                if (calendar != null)
                {
                    if (pickerInstance.SelectedDate != null)
                    {
                        var date = pickerInstance.SelectedDate.Value.Date;
                        calendar.DisplayDate = date;
                        calendar.SelectedDate = date;
                    }
                }

                // A fresh brush is made on each opening and applied to every TextBlock and Button
                // in the popup.
                var accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EDFF"));
                foreach (var tb in FindVisualChildren<TextBlock>(popup.Child))
                {
                    tb.Foreground = accentBrush;
                }
                foreach (var btn in FindVisualChildren<Button>(popup.Child))
                {
                    btn.Foreground = accentBrush;
                }

                var dayOfWeekNames = new[] { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                // Day numbers parse as integers and are dropped. Any other text of at most two
                // characters, including empty text, is kept in depth-first order.
                var shortTextBlocks = FindVisualChildren<TextBlock>(popup.Child)
                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                    .ToList();
                // Relabels only when exactly seven candidates are found, starting at the picker's
                // first day of week; otherwise headers stay as they were.
                if (shortTextBlocks.Count == 7)
                {
                    for (int i = 0; i < 7; i++)
                    {
                        // With FirstDayOfWeek Sunday (0), i = 0 gives (0 + 0 + 6) % 7 = 6, "CN";
                        // with Monday (1) it gives 0, "T2".
                        shortTextBlocks[i].Text = dayOfWeekNames[((int)pickerInstance.FirstDayOfWeek + i + 6) % 7];
                    }
                }
            }));
        }

        /// <summary>
        /// Lazy depth-first pre-order walk: each child is yielded before its own descendants, and
        /// nothing is searched until the caller enumerates.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T correctlyTyped)
                {
                    yield return correctlyTyped;
                }
                foreach (var childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }
}
