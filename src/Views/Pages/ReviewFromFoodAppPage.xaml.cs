/*
 * Food-app review list page, together with its tab-pill item model and two value converters.
 * TabItems is a static list built from ReviewFromFoodAppPageVM.Tabs. OnNavigatedTo asks the view
 * model to load and keeps each pill's IsSelected in step with the view model's SelectedTabIndex.
 * The date picker's calendar popup is restyled and its day headers are relabelled each time it
 * opens. The converters turn a source code into a badge brush and a numeric rating into five star
 * icons.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ralvelia.Views.Pages
{
    public partial class ReviewTabItemVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// The toolkit generates the public IsSelected property from this field and calls
        /// OnIsSelectedChanged whenever the value changes.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
        private bool isSelected;

        public int Index { get; }
        public string Label { get; }
        public string Color { get; }
        public Brush DotColor { get; }

        /// <summary>
        /// Returns a new brush on each read. An unselected pill is white at alpha 38 of 255,
        /// roughly 15% opacity.
        /// </summary>
        public Brush PillBackground => IsSelected
            ? Brushes.White
            : new SolidColorBrush(System.Windows.Media.Color.FromArgb(38, 255, 255, 255));
        /// <summary>
        /// A selected pill uses a #2e1f9c foreground, and an unselected one uses white at alpha
        /// 235.
        /// </summary>
        public Brush PillForeground => IsSelected
            ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2e1f9c"))
            : new SolidColorBrush(System.Windows.Media.Color.FromArgb(235, 255, 255, 255));
        public FontWeight PillFontWeight => IsSelected ? FontWeights.ExtraBold : FontWeights.SemiBold;

        public ReviewTabItemVM(int index, string label, string color)
        {
            Index = index;
            Label = label;
            Color = color;
            // ConvertFromString throws for a string it cannot parse as a color, so a bad tab color
            // fails here when TabItems is first built.
            DotColor = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }

        /// <summary>
        /// The pill brushes and font weight are computed from IsSelected, so bindings are told to
        /// re-read them when it changes.
        /// </summary>
        partial void OnIsSelectedChanged(bool value)
        {
            OnPropertyChanged(nameof(PillBackground));
            OnPropertyChanged(nameof(PillForeground));
            OnPropertyChanged(nameof(PillFontWeight));
        }
    }

    public partial class ReviewFromFoodAppPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private ReviewFromFoodAppPageVM _viewModel;
        private IFoodAppReviewService _reviewService;

        public static readonly Ralvelia.Views.Pages.SourceBadgeColorConverter SourceColorConverter = new Ralvelia.Views.Pages.SourceBadgeColorConverter();
        public static readonly Ralvelia.Views.Pages.RatingToStarsConverter StarsConverter = new Ralvelia.Views.Pages.RatingToStarsConverter();

        /// <summary>
        /// Built once and shared by every page instance, so the selection state is shared too. Each
        /// tuple's Item2 becomes the label, Item3 the dot color, and its position the Index that is
        /// compared with SelectedTabIndex.
        /// </summary>
        public static List<ReviewTabItemVM> TabItems { get; } = ReviewFromFoodAppPageVM.Tabs
            .Select((t, i) => new ReviewTabItemVM(i, t.Item2, t.Item3))
            .ToList();




        public bool ShowHeader => true;
        public string HeaderTitle => "Đánh giá từ Food App";
        public UIElement CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public ReviewFromFoodAppPage(IFoodAppReviewService reviewService)
        {
            InitializeComponent();
            _reviewService = reviewService;
        }

        public void Initialize(IPageNavigationService nav)
        {
            _viewModel = new ReviewFromFoodAppPageVM(_reviewService, nav);
            DataContext = _viewModel;
        }

        /// <summary>
        /// If Initialize has not run, the view model is null: OnLoaded is skipped and
        /// UpdateTabSelection returns without doing anything.
        /// </summary>
        public void OnNavigatedTo()
        {
            _viewModel?.OnLoaded();
            UpdateTabSelection();
        }

        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            var datePicker = (DatePicker)sender;

            if (datePicker.SelectedDate.HasValue)
            {
                // Opens the calendar on the month of the selected date instead of the last month
                // displayed.
                datePicker.DisplayDate = datePicker.SelectedDate.Value.Date;
            }

            // Deferred to Loaded priority so that the popup's visual tree exists when it is
            // searched below.
            datePicker.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                var popup = datePicker.Template.FindName("PART_Popup", datePicker) as System.Windows.Controls.Primitives.Popup;
                if (popup?.Child == null) return;

                var calendar = FindVisualChildren<Calendar>(popup.Child).FirstOrDefault();
                if (calendar != null)
                {
                    if (datePicker.SelectedDate.HasValue)
                    {
                        var targetDate = datePicker.SelectedDate.Value.Date;
                        calendar.DisplayDate = targetDate;
                        calendar.SelectedDate = targetDate;
                    }
                }

                var whiteBrush = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E8EDFF"));

                // Applies #E8EDFF to every TextBlock and Button found anywhere in the popup.
                foreach (var tb in FindVisualChildren<TextBlock>(popup.Child))
                {
                    tb.Foreground = whiteBrush;
                }

                foreach (var btn in FindVisualChildren<Button>(popup.Child))
                {
                    btn.Foreground = whiteBrush;
                }

                // Monday-first Vietnamese day abbreviations; the calendar's own headers start at
                // the picker's first day of week.
                var dayNames = new[] { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                // Treats as day headers the TextBlocks with at most two characters that do not
                // parse as integers, which excludes the day numbers. Relabelling happens only when
                // exactly seven are found.
                var headers = FindVisualChildren<TextBlock>(popup.Child)
                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                    .ToList();
                if (headers.Count == 7)
                {
                    // The offset maps a DayOfWeek value onto the Monday-first array. With
                    // FirstDayOfWeek Monday (1), i=0 gives (1+0+6)%7=0, which is "T2". With Sunday
                    // (0), i=0 gives 6, which is "CN", and i=1 gives 0, which is "T2".
                    for (int i = 0; i < 7; i++)
                        headers[i].Text = dayNames[((int)datePicker.FirstDayOfWeek + i + 6) % 7];
                }
            }));
        }

        /// <summary>
        /// Recursive depth-first walk that yields lazily: each matching node comes before its own
        /// descendants, and matches at any depth are included.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T t) yield return t;
                foreach (var nested in FindVisualChildren<T>(child))
                    yield return nested;
            }
        }

        /// <summary>
        /// Sets IsSelected to match the current SelectedTabIndex, then subscribes so later changes
        /// to that index update the pills again.
        /// </summary>
        private void UpdateTabSelection()
        {
            if (_viewModel == null) return;
            foreach (var t in TabItems)
                t.IsSelected = t.Index == _viewModel.SelectedTabIndex;

            _viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ReviewFromFoodAppPageVM.SelectedTabIndex))
                {
                    foreach (var t in TabItems)
                        t.IsSelected = t.Index == _viewModel.SelectedTabIndex;
                }
            };
        }
    }

    /// <summary>
    /// Maps a source code to its badge brush. Codes are matched exactly and are case-sensitive. A
    /// non-string value or an unknown code gets a new #888888 gray brush.
    /// </summary>
    public class SourceBadgeColorConverter : System.Windows.Data.IValueConverter
    {
        private static readonly System.Collections.Generic.Dictionary<string, System.Windows.Media.Brush> Colors
            = new System.Collections.Generic.Dictionary<string, System.Windows.Media.Brush>()
            {
                ["GRAB"] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#00b14f")),
                ["SPF"] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FE5621")),
                ["KDLRY"] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#28347c")),
                ["BEFOOD"] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFC418")),
                ["XANH"] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#28bdbf"))
            };

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is string source && Colors.TryGetValue(source, out var brush))
                return brush;
            return new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#888888"));
        }

        /// <summary>
        /// One-way only.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    /// <summary>
    /// Expects a double, and any other value, including null, counts as rating 0, which gives five
    /// outline stars. Example: 3.5 gives stars 1–3 filled, star 4 half because 4 == 3+1 and 0.5
    /// &gt;= 0.25, and star 5 outline. A rating of 3.2 leaves star 4 as an outline because 0.2 &lt;
    /// 0.25.
    /// </summary>
    public class RatingToStarsConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var rating = value is double d ? d : 0;
            var stars = new System.Collections.Generic.List<StarIconInfo>();

            for (int i = 1; i <= 5; i++)
            {
                // The cast truncates, so the whole part of the rating sets the number of filled
                // stars.
                if (i <= (int)rating)
                    stars.Add(new StarIconInfo("Star", "#FFB800")); // Filled
                else if (i == (int)rating + 1 && rating % 1 >= 0.25)
                    stars.Add(new StarIconInfo("StarHalfFull", "#FFB800")); // Half
                else
                    stars.Add(new StarIconInfo("StarOutline", "#E0E0E0")); // Outline
            }
            return stars;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }

    /// <summary>
    /// A star's icon name, with its hex color parsed into a brush once at construction.
    /// </summary>
    public class StarIconInfo
    {
        public string Icon { get; }
        public System.Windows.Media.Brush Color { get; }

        public StarIconInfo(string icon, string color)
        {
            Icon = icon;
            Color = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }
    }
}
