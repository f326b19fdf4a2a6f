/*
 * Shows a debt ledger list backed by a DebtLedgerPageVM. That view model is built only when
 * navigation passes a TaiQuanPageVM and a navigation service has already been set. The view model
 * is told the page is visible once on each navigation and again whenever the page becomes visible.
 * Scrolling near the end of the list asks it to load more. DatePicker calendar popups are restyled
 * each time they open, using a recursive visual-tree search.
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
    public partial class DebtLedgerPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly IDebtService _debtService;
        private IPageNavigationService? _nav;

        public bool ShowHeader => true;
        public string HeaderTitle => "Sổ công nợ";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => true;

        public DebtLedgerPage(IDebtService debtService)
        {
            InitializeComponent();
            _debtService = debtService;
            // Nothing is bound until OnNavigatedTo succeeds.
            DataContext = null;
        }

        public void SetNavigationService(IPageNavigationService navigationService)
        {
            _nav = navigationService;
        }

        public void OnNavigatedTo(object parameter)
        {
            // SetNavigationService must have run first. Otherwise, or when the parameter is of
            // another type, the call returns and the previous DataContext stays, which is null at
            // first.
            if (_nav == null || parameter is not TaiQuanPageVM taiQuanVM)
                return;

            var vm = new DebtLedgerPageVM(_debtService, _nav, taiQuanVM);
            DataContext = vm;
            
            // Removing the handler before adding it keeps a single subscription when the page is
            // navigated to more than once, so each visibility change calls OnPageVisible only
            // once.
            IsVisibleChanged -= DebtLedgerPage_IsVisibleChanged;
            IsVisibleChanged += DebtLedgerPage_IsVisibleChanged;
            
            // IsVisibleChanged only reports later changes, so the new view model is notified here
            // once for the current navigation.
            if (DataContext is DebtLedgerPageVM vmInstance)
            {
                vmInstance.OnPageVisible();
            }
        }
        
        private void DebtLedgerPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to visible counts; hiding the page does nothing.
            if (IsVisible && DataContext is DebtLedgerPageVM vmInstance)
            {
                vmInstance.OnPageVisible();
            }
        }

        private void ListScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // This fires within 80 units of the bottom. With ScrollableHeight 1000, any offset
            // from 920 up triggers LoadMoreCommand, and every further scroll change in that band
            // triggers it again.
            if (sender is ScrollViewer scroll && DataContext is DebtLedgerPageVM vm &&
                scroll.VerticalOffset >= scroll.ScrollableHeight - 80)
            {
                vm.LoadMoreCommand.Execute(null);
            }
        }

        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            var datePicker = (DatePicker)sender;
            if (datePicker.SelectedDate.HasValue)
                datePicker.DisplayDate = datePicker.SelectedDate.Value.Date;

            // The popup work waits until Loaded priority so that the opened popup's visual tree
            // can be searched. It then moves the calendar to the selected date, recolors text and
            // buttons, and relabels the weekday headers.
            datePicker.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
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
                // Integer texts, which are the day numbers, are filtered out. If exactly seven
                // short texts remain, they are relabeled in visual order; otherwise none are.
                var dayHeaders = FindVisualChildren<TextBlock>(popup.Child)
                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                    .ToList();

                if (dayHeaders.Count == 7)
                {
                    for (int i = 0; i < 7; i++)
                        dayHeaders[i].Text = viNames[i];
                }
            }));
        }

        /// <summary>
        /// This is a lazy pre-order walk: each match is yielded before the matches below it, which
        /// keeps header order equal to visual order.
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
