/*
 * Code-behind for a customer review page. Initialize builds the view model from the injected
 * review service and the navigation service and sets it as DataContext, and OnNavigatedTo then
 * asks it to load, so a navigation before Initialize loads nothing. Two handlers adjust controls
 * after layout by queuing work on the dispatcher: one restyles the date picker's calendar popup
 * and renames its weekday headers, the other focuses a reply box when it appears. A converter
 * turns a numeric rating into five star icon descriptions for binding.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ralvelia.Views.Pages
{
    public partial class ReviewFromWebsitePage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// One shared instance; the converter keeps no state between calls, so every binding can
        /// use the same object.
        /// </summary>
        public static readonly WebsiteRatingToStarsConverter StarsConverter = new WebsiteRatingToStarsConverter();

        private readonly IWebsiteReviewService _reviewService;
        /// <summary>
        /// Null until Initialize runs; OnNavigatedTo uses a null-conditional call, so navigating
        /// before Initialize does nothing.
        /// </summary>
        private ReviewFromWebsitePageVM? _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Đánh giá từ khách hàng";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public ReviewFromWebsitePage(IWebsiteReviewService reviewService)
        {
            InitializeComponent();
            _reviewService = reviewService;
        }

        public void Initialize(IPageNavigationService nav)
        {
            _viewModel = new ReviewFromWebsitePageVM(_reviewService, nav);
            DataContext = _viewModel;
        }

        public void OnNavigatedTo()
        {
            _viewModel?.OnLoaded();
        }

        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            var datePicker = (DatePicker)sender;
            if (datePicker.SelectedDate.HasValue)
            {
                // Moves the displayed month to the selected date, so the calendar does not open on
                // whatever month was shown last.
                datePicker.DisplayDate = datePicker.SelectedDate.Value.Date;
            }

            // The popup's calendar tree is not built yet when CalendarOpened fires, so the lookup
            // is queued at Loaded priority to run after layout.
            datePicker.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                var popup = datePicker.Template.FindName("PART_Popup", datePicker) as Popup;
                if (popup?.Child == null) return;

                // Sets the inner calendar's display and selection as well, since the picker's
                // DisplayDate alone may not reach a calendar that was already created.
                var calendar = FindVisualChildren<System.Windows.Controls.Calendar>(popup.Child).FirstOrDefault();
                if (calendar != null && datePicker.SelectedDate.HasValue)
                {
                    var selected = datePicker.SelectedDate.Value.Date;
                    calendar.DisplayDate = selected;
                    calendar.SelectedDate = selected;
                }

                // The same light brush goes to every text block and button in the popup, including
                // day numbers and the month navigation buttons.
                var foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EDFF"));
                foreach (var textBlock in FindVisualChildren<TextBlock>(popup.Child))
                {
                    textBlock.Foreground = foreground;
                }
                foreach (var button in FindVisualChildren<Button>(popup.Child))
                {
                    button.Foreground = foreground;
                }

                var dayNames = new[] { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                // Weekday headers are picked as texts of at most two characters that do not parse
                // as integers, which leaves out the day numbers.
                var dayHeaders = FindVisualChildren<TextBlock>(popup.Child)
                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                    .ToList();
                // The rename is skipped unless exactly seven headers are found, so an unexpected
                // template is left alone. The headers in tree order start at the picker's first
                // day of week.
                if (dayHeaders.Count == 7)
                {
                    for (int i = 0; i < 7; i++)
                    {
                        // dayNames starts on Monday while DayOfWeek numbers Sunday as 0, so adding
                        // 6 modulo 7 shifts the index: with FirstDayOfWeek Monday (1), i=0 gives
                        // (1+0+6)%7=0 → "T2" and i=6 gives 13%7=6 → "CN".
                        dayHeaders[i].Text = dayNames[((int)datePicker.FirstDayOfWeek + i + 6) % 7];
                    }
                }
            }));
        }

        private void ReplyTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible matters; hiding the box leaves focus where it is.
            if (e.NewValue is not bool visible || !visible) return;
            if (sender is not TextBox textBox) return;

            // Deferred at Input priority because a control that has only just become visible may
            // not take focus yet; the caret goes to the end so typing continues any existing text.
            textBox.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                textBox.Focus();
                textBox.CaretIndex = textBox.Text.Length;
            }));
        }

        /// <summary>
        /// Lazy depth-first walk that yields each matching child before its own descendants; the
        /// starting object itself is never tested.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T match)
                {
                    yield return match;
                }

                foreach (var descendant in FindVisualChildren<T>(child))
                {
                    yield return descendant;
                }
            }
        }
    }

    public class WebsiteRatingToStarsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a double, including null, counts as 0 and yields five outline
            // stars.
            double rating = value is double d ? d : 0d;
            var stars = new List<WebsiteStarIconInfo>();
            for (int i = 1; i <= 5; i++)
            {
                // Example for 3.4: stars 1–3 are full; star 4 equals (int)3.4+1 and 0.4 ≥ 0.25, so
                // it is half; star 5 is an outline. For 3.2 the fourth star is an outline because
                // 0.2 < 0.25. Ratings of 5 or more give five full stars.
                if (i <= (int)rating)
                {
                    stars.Add(new WebsiteStarIconInfo("Star", "#FFB800"));
                }
                else if (i == (int)rating + 1 && rating % 1d >= 0.25)
                {
                    stars.Add(new WebsiteStarIconInfo("StarHalfFull", "#FFB800"));
                }
                else
                {
                    stars.Add(new WebsiteStarIconInfo("StarOutline", "#E0E0E0"));
                }
            }
            return stars;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; the converter never turns stars back into a rating.
            throw new NotSupportedException();
        }
    }

    public class WebsiteStarIconInfo
    {
        public string Icon { get; }
        public Brush Color { get; }

        public WebsiteStarIconInfo(string icon, string color)
        {
            Icon = icon;
            // The colour string is parsed into a new brush for each icon.
            Color = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(color));
        }
    }
}
