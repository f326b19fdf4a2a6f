/*
 * Code-behind for a page whose view is driven by a TaiQuanPageVM. The page has left tabs for menu,
 * table map and orders, and a right panel with order, delivery and discount tabs.
 * InitializeWithViewModel binds the view model and builds the header. After that, changes to
 * ActiveLeftTab or IsBepKitchenRole move a sliding segment indicator and show or hide the right
 * panel. On Loaded, tab contents are created in staged dispatcher passes, and then the view model
 * loads its data. The right panel is collapsed or expanded either at once or by storyboards that
 * animate opacity, horizontal offset and column width, and _rightPanelStoryboard marks the latest
 * request so stale completions are ignored.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Views.Components.TaiQuan;

namespace Ralvelia.Views.Pages
{
    public partial class TaiQuanMainPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// Kept separately from DataContext so the PropertyChanged handler is removed from exactly
        /// the instance it was added to.
        /// </summary>
        private TaiQuanPageVM? _boundViewModel;
        private const int INDICATOR_DURATION_MS = 250;
        private const int RIGHT_PANEL_ANIM_MS = 230;
        private const int LEFT_TAB_RENDER_DELAY_MS = 270; // Hiệu ứng slide 250ms + 20ms buffer cho render

        /// <summary>
        /// The most recently started right-panel storyboard, or null after an immediate set.
        /// Completed handlers compare against it, so only the latest collapse applies its final
        /// hidden state.
        /// </summary>
        private Storyboard? _rightPanelStoryboard;
        /// <summary>
        /// Belongs to the latest left tab switch; a newer click cancels it so the older delay never
        /// resets Tag.
        /// </summary>
        private CancellationTokenSource? _leftTabTransitionCts;
        /// <summary>
        /// Loaded can fire again when the page re-enters the visual tree, so this flag limits
        /// content creation to the first Loaded.
        /// </summary>
        private bool _deferredContentLoaded;
        /// <summary>
        /// Star weights, not pixels; used both by the immediate setters and as the width animation
        /// targets.
        /// </summary>
        private const int RIGHT_PANEL_COLLAPSE_WIDTH = 0;
        private const int RIGHT_PANEL_EXPAND_WIDTH = 38;
        // ========== IComponentHeaderConfig ==========
        public bool ShowHeader => true;
        public string HeaderTitle => "Tại Quán";
        /// <summary>
        /// Null until InitializeWithViewModel runs, which builds it from the view model.
        /// </summary>
        public UIElement? CustomHeaderContent { get; private set; }
        public bool ShowBackButton => false;
        public bool CanGoBack => false;
        public bool ShowBottomTab => true;

        /// <summary>
        /// Read from DataContext on every access, so it is null when DataContext is not a
        /// TaiQuanPageVM; every use checks for that or uses ?.
        /// </summary>
        private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

        public TaiQuanMainPage()
        {
            InitializeComponent();
            // Tag stays false except while SwitchLeftTabWithTransitionAsync is waiting out a
            // transition.
            Tag = false;
            Loaded += TaiQuanMainPage_Loaded;
            // Không tạo CustomHeaderContent ở đây, sẽ tạo khi có ViewModel
        }

        // ========== INavigatablePage ==========
        public void OnNavigatedTo(object? parameter)
        {
            // Parameter types are tested in order and the first match returns, so only one action
            // runs per navigation. Only a boolean true reloads dine-in orders; false, null or
            // other types do nothing.
            if (parameter is GrabExpressTaiQuanApplyParameter grabParameter)
            {
                ViewModel?.ApplyGrabExpressShippingFromDeliveryPage(grabParameter);
                return;
            }

            if (parameter is OrderDeliveryExitApplyParameter deliveryParameter)
            {
                ViewModel?.ApplyDeliveryEditsFromOrderDeliveryPage(deliveryParameter);
                return;
            }

            if (parameter is bool bEntryRefresh && bEntryRefresh)
            {
                ViewModel?.LoadDineInOrdersCommand.Execute(null);
            }
        }

        // ========== InitializeWithViewModel ==========
        public void InitializeWithViewModel(TaiQuanPageVM viewModel)
        {
            // Unsubscribing first means repeated calls, even with the same instance, leave exactly
            // one handler attached.
            if (_boundViewModel != null)
            {
                _boundViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            }

            DataContext = viewModel;
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            _boundViewModel = viewModel;
            CustomHeaderContent = TaiQuanHeaderContentFactory.CreateTaiQuanHeaderToolbar(viewModel);
            // Both syncs run unanimated so the first layout appears directly in its final state.
            SyncIndicatorToActiveTab();
            SyncRightPanelByActiveTab(animate: false);
        }

        private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only these two properties are handled; both resync the indicator and animate the
            // right panel, and all other property names are ignored.
            if (e.PropertyName == nameof(TaiQuanPageVM.ActiveLeftTab))
            {
                SyncIndicatorToActiveTab();
                SyncRightPanelByActiveTab(animate: true);
                return;
            }

            if (e.PropertyName == nameof(TaiQuanPageVM.IsBepKitchenRole))
            {
                SyncIndicatorToActiveTab();
                SyncRightPanelByActiveTab(animate: true);
            }
        }

        // ========== Loaded ==========
        private async void TaiQuanMainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on every Loaded, unanimated, before any awaited work.
            SyncIndicatorToActiveTab();
            SyncRightPanelByActiveTab(animate: false);

            if (!_deferredContentLoaded)
            {
                _deferredContentLoaded = true;

                // The three right tab contents are created together at Loaded priority, and this
                // pass is awaited before the left hosts are filled.
                await Dispatcher.InvokeAsync(new Action(() =>
                {
                    OrderTabHost.Content = new OrderTabContent();
                    DeliveryTabHost.Content = new DeliveryTabContent();
                    DiscountTabHost.Content = new DiscountTabContent();
                }), DispatcherPriority.Loaded);

                // Each left host is filled and awaited in turn, giving the dispatcher two
                // Background passes per host. The order is menu, table map, dine-in list and
                // kitchen list.
                await CreateDeferredContentAsync(MenuListHost, () => new MenuListContent());
                await CreateDeferredContentAsync(SoDoBanHost, () => new SoDoBanContent());
                await CreateDeferredContentAsync(DonTaiQuanListHost, () => new DonTaiQuanListContent());
                await CreateDeferredContentAsync(DonBepListHost, () => new DonBepListContent());
            }

            if (ViewModel != null)
            {
                // Runs on every Loaded; on the first one, it runs only after all deferred content
                // exists.
                await ViewModel.LoadDataAsync();
            }
        }

        /// <summary>
        /// Uses two Background-priority dispatcher passes. The first creates the control Hidden,
        /// which keeps its layout space, with a local null DataContext so it does not inherit the
        /// page's view model while it is attached. The second clears that local value so
        /// DataContext is inherited again, then shows the control. For MenuListHost, the skeleton
        /// is collapsed in the same pass.
        /// </summary>
        private async Task CreateDeferredContentAsync(ContentControl host, Func<UserControl> factory)
        {
            await Dispatcher.InvokeAsync(new Action(() =>
            {
                var content = factory();
                content.DataContext = null;
                content.Visibility = Visibility.Hidden;
                host.Content = content;
            }), DispatcherPriority.Background);

            await Dispatcher.InvokeAsync(new Action(() =>
            {
                if (host.Content is FrameworkElement content)
                {
                    content.ClearValue(FrameworkElement.DataContextProperty);
                    content.Visibility = Visibility.Visible;
                }

                if (host == MenuListHost)
                {
                    MenuListSkeleton.Visibility = Visibility.Collapsed;
                }
            }), DispatcherPriority.Background);
        }

        private void SyncRightPanelByActiveTab(bool animate)
        {
            if (ViewModel == null)
            {
                return;
            }

            // Collapse when ShowBepOrderList is true, otherwise expand. Animation is used only for
            // property changes, not for initialization or Loaded.
            if (ViewModel.ShowBepOrderList)
            {
                if (animate)
                {
                    AnimateRightPanelCollapse();
                }
                else
                {
                    SetRightPanelCollapsedImmediate();
                }
            }
            else
            {
                if (animate)
                {
                    AnimateRightPanelExpand();
                }
                else
                {
                    SetRightPanelExpandedImmediate();
                }
            }
        }

        private void SetRightPanelCollapsedImmediate()
        {
            // Passing null removes running animations, storyboard ones included, from these
            // properties; otherwise the animated values would override the local values set below.
            RightPanelColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
            RightPanelRoot.BeginAnimation(UIElement.OpacityProperty, null);
            // A running storyboard's Completed must not undo this state.
            _rightPanelStoryboard = null;
            // A 0 star weight gives the column no share of the space, and the separator column is
            // zeroed to match.
            RightPanelColumn.Width = new GridLength(RIGHT_PANEL_COLLAPSE_WIDTH, GridUnitType.Star);
            MainSeparatorColumn.Width = new GridLength(0);
            RightPanelRoot.Visibility = Visibility.Collapsed;
            MainSeparator.Visibility = Visibility.Collapsed;
            RightPanelRoot.Opacity = 0;
            // Offset 18 is the collapse animation's end value, so the immediate and animated
            // collapsed states match.
            RightPanelRoot.RenderTransform = new TranslateTransform(18, 0);
        }

        private void SetRightPanelExpandedImmediate()
        {
            RightPanelColumn.BeginAnimation(ColumnDefinition.WidthProperty, null);
            RightPanelRoot.BeginAnimation(UIElement.OpacityProperty, null);
            // A running storyboard's Completed must not undo this state.
            _rightPanelStoryboard = null;
            RightPanelColumn.Width = new GridLength(RIGHT_PANEL_EXPAND_WIDTH, GridUnitType.Star);
            MainSeparatorColumn.Width = GridLength.Auto;
            RightPanelRoot.Visibility = Visibility.Visible;
            MainSeparator.Visibility = Visibility.Visible;
            RightPanelRoot.Opacity = 1;
            RightPanelRoot.RenderTransform = new TranslateTransform(0, 0);
        }

        private void AnimateRightPanelCollapse()
        {
            // A request made while a panel animation is running replaces it, and the new
            // storyboard continues from the current animated values.
            // The panel and separator must be visible during the fade. They are collapsed only in
            // Completed.
            RightPanelRoot.Visibility = Visibility.Visible;
            MainSeparator.Visibility = Visibility.Visible;
            MainSeparatorColumn.Width = GridLength.Auto;
            // The slide animation's property path needs a TranslateTransform, so any other
            // RenderTransform is replaced.
            if (RightPanelRoot.RenderTransform is not TranslateTransform transform)
            {
                transform = new TranslateTransform();
                RightPanelRoot.RenderTransform = transform;
            }

            var storyboard = new Storyboard();
            var fadeAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(RIGHT_PANEL_ANIM_MS),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(fadeAnimation, RightPanelRoot);
            Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath(UIElement.OpacityProperty));

            var slideAnimation = new DoubleAnimation
            {
                To = 18,
                Duration = TimeSpan.FromMilliseconds(RIGHT_PANEL_ANIM_MS),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(slideAnimation, RightPanelRoot);
            Storyboard.SetTargetProperty(slideAnimation, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));

            // GridLengthAnimation ignores the default origin, so From must be explicit. Reading
            // Width gives the current animated value, e.g. 38 when fully expanded, so the column
            // goes from 38 to 0 star over 230 ms.
            var widthAnimation = new GridLengthAnimation
            {
                From = RightPanelColumn.Width,
                To = new GridLength(RIGHT_PANEL_COLLAPSE_WIDTH, GridUnitType.Star),
                Duration = TimeSpan.FromMilliseconds(RIGHT_PANEL_ANIM_MS),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(widthAnimation, RightPanelColumn);
            Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(ColumnDefinition.WidthProperty));

            storyboard.Children.Add(fadeAnimation);
            storyboard.Children.Add(slideAnimation);
            storyboard.Children.Add(widthAnimation);
            storyboard.Completed += (_, _) =>
            {
                // A newer collapse, an expand or an immediate set has replaced this storyboard, so
                // its final hidden state must not be applied.
                if (_rightPanelStoryboard != storyboard)
                {
                    return;
                }

                // The width animation holds its 0 star end value (default HoldEnd); only the
                // separator column and visibility need setting here.
                MainSeparatorColumn.Width = new GridLength(0);
                RightPanelRoot.Visibility = Visibility.Collapsed;
                MainSeparator.Visibility = Visibility.Collapsed;
            };
            _rightPanelStoryboard = storyboard;
            storyboard.Begin();
        }

        private void AnimateRightPanelExpand()
        {
            RightPanelRoot.Visibility = Visibility.Visible;
            MainSeparator.Visibility = Visibility.Visible;
            MainSeparatorColumn.Width = GridLength.Auto;
            if (RightPanelRoot.RenderTransform is not TranslateTransform transform)
            {
                transform = new TranslateTransform();
                RightPanelRoot.RenderTransform = transform;
            }

            // These local starting values are used when no earlier animation holds these
            // properties; fade and slide then run from 0 and 18.
            transform.X = 18;
            RightPanelRoot.Opacity = 0;

            var storyboard = new Storyboard();
            var fadeAnimation = new DoubleAnimation
            {
                To = 1,
                Duration = TimeSpan.FromMilliseconds(RIGHT_PANEL_ANIM_MS),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(fadeAnimation, RightPanelRoot);
            Storyboard.SetTargetProperty(fadeAnimation, new PropertyPath(UIElement.OpacityProperty));

            var slideAnimation = new DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds(RIGHT_PANEL_ANIM_MS),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(slideAnimation, RightPanelRoot);
            Storyboard.SetTargetProperty(slideAnimation, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));

            var widthAnimation = new GridLengthAnimation
            {
                From = RightPanelColumn.Width,
                To = new GridLength(RIGHT_PANEL_EXPAND_WIDTH, GridUnitType.Star),
                Duration = TimeSpan.FromMilliseconds(RIGHT_PANEL_ANIM_MS),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(widthAnimation, RightPanelColumn);
            Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(ColumnDefinition.WidthProperty));

            storyboard.Children.Add(fadeAnimation);
            storyboard.Children.Add(slideAnimation);
            storyboard.Children.Add(widthAnimation);
            // Expand has no Completed handler because the storyboard holds the final values.
            // Assigning it here makes any pending collapse Completed return early.
            _rightPanelStoryboard = storyboard;
            storyboard.Begin();
        }

        // ========== Left tab handlers ==========
        private async void MenuTab_Click(object sender, MouseButtonEventArgs e)
        {
            await SwitchLeftTabWithTransitionAsync("menuTab");
        }
        private async void TableMapTab_Click(object sender, MouseButtonEventArgs e)
        {
            await SwitchLeftTabWithTransitionAsync("tableMapTab");
        }
        private async void OrdersTab_Click(object sender, MouseButtonEventArgs e)
        {
            await SwitchLeftTabWithTransitionAsync("ordersTab");
        }

        /// <summary>
        /// Each call cancels the previous delay and makes a new token. Example: clicks at 0 ms and
        /// 100 ms. The first delay is cancelled at 100 ms, and its finally leaves Tag alone. The
        /// second call resets Tag to false at 370 ms.
        /// </summary>
        private async Task SwitchLeftTabWithTransitionAsync(string tab)
        {
            if (ViewModel == null)
            {
                return;
            }

            _leftTabTransitionCts?.Cancel();
            _leftTabTransitionCts = new CancellationTokenSource();
            var token = _leftTabTransitionCts.Token;

            try
            {
                Tag = true;
                ViewModel.SwitchLeftTabCommand.Execute(tab);
                // Tag is set true before the command so it covers the whole switch. A cancelled
                // delay skips the following reset.
                await Task.Delay(LEFT_TAB_RENDER_DELAY_MS, token);
                Tag = false;
            }
            catch (OperationCanceledException)
            {
                // Bo qua khi user spam tab va lan chuyen trước chua kip hoan tat.
            }
            finally
            {
                if (!token.IsCancellationRequested)
                {
                    Tag = false;
                }
            }
        }

        // ========== Segment indicator ==========
        private void SyncIndicatorToActiveTab()
        {
            if (ViewModel == null)
            {
                return;
            }

            if (ViewModel.IsBepKitchenRole)
            {
                // The kitchen-role layout has two segments 142 apart and uses its own transform.
                // Any other tab name, including tableMapTab, maps to 0.
                var bTargetX = ViewModel.ActiveLeftTab switch
                {
                    "menuTab" => 0d,
                    "ordersTab" => 142d,
                    _ => 0d
                };
                AnimateSegmentIndicator(IndicatorTranslateBep, bTargetX);
                return;
            }

            // Three segments 140 apart: menu at 0, table map at 140 and orders at 280. Unknown
            // names fall back to 0.
            var targetX = ViewModel.ActiveLeftTab switch
            {
                "menuTab" => 0d,
                "tableMapTab" => 140d,
                "ordersTab" => 280d,
                _ => 0d
            };

            AnimateSegmentIndicator(IndicatorTranslate, targetX);
        }

        private static void AnimateSegmentIndicator(TranslateTransform transform, double targetX)
        {
            // No From is set, so the indicator glides from its current X, even mid-animation,
            // toward the target.
            var animation = new DoubleAnimation
            {
                To = targetX,
                Duration = TimeSpan.FromMilliseconds(INDICATOR_DURATION_MS),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            transform.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        /// <summary>
        /// Pushes the focused TextBox text or ToggleButton IsChecked into its source. Edits not yet
        /// written by the binding's own trigger then reach the view model before the right tab
        /// changes. Other focused element types, and elements without a binding, are left alone.
        /// </summary>
        private static void CommitFocusedControlBindings()
        {
            if (Keyboard.FocusedElement is not FrameworkElement focusedElement)
            {
                return;
            }


            if (focusedElement is TextBox textBox)
            {
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                return;
            }

            if (focusedElement is System.Windows.Controls.Primitives.ToggleButton toggleButton)
            {
                toggleButton.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.UpdateSource();
            }
        }

        // ========== Animated GridLength helper ==========
        private sealed class GridLengthAnimation : AnimationTimeline
        {
            public static readonly DependencyProperty FromProperty =
                DependencyProperty.Register(nameof(From), typeof(GridLength), typeof(GridLengthAnimation));

            public static readonly DependencyProperty ToProperty =
                DependencyProperty.Register(nameof(To), typeof(GridLength), typeof(GridLengthAnimation));

            public static readonly DependencyProperty EasingFunctionProperty =
                DependencyProperty.Register(nameof(EasingFunction), typeof(IEasingFunction), typeof(GridLengthAnimation));

            public override Type TargetPropertyType => typeof(GridLength);

            public GridLength From
            {
                get => (GridLength)GetValue(FromProperty);
                set => SetValue(FromProperty, value);
            }

            public GridLength To
            {
                get => (GridLength)GetValue(ToProperty);
                set => SetValue(ToProperty, value);
            }

            public IEasingFunction? EasingFunction
            {
                get => (IEasingFunction?)GetValue(EasingFunctionProperty);
                set => SetValue(EasingFunctionProperty, value);
            }

            public override object GetCurrentValue(object defaultOriginValue, object defaultDestinationValue, AnimationClock animationClock)
            {
                // CurrentProgress is null when the clock is not active, so From is returned.
                if (animationClock.CurrentProgress == null)
                {
                    return From;
                }

                var progress = animationClock.CurrentProgress.Value;
                // With CubicEase EaseInOut, progress 0.25 eases to 0.0625, so a 38 to 0 collapse
                // is at 38 - 38 × 0.0625 = 35.625 star after a quarter of its duration.
                if (EasingFunction is IEasingFunction easing)
                {
                    progress = easing.Ease(progress);
                }

                var fromValue = From.Value;
                var toValue = To.Value;
                return new GridLength(fromValue + ((toValue - fromValue) * progress), GridUnitType.Star);
            }
            /// <summary>
            /// Needed so Freezable cloning, which storyboards use on their timelines, yields this
            /// same animation type.
            /// </summary>
            protected override Freezable CreateInstanceCore()
            {
                return new GridLengthAnimation();
            }
        }

        // ========== Right tab handlers ==========
        private void RightTab_Order_Click(object sender, MouseButtonEventArgs e)
        {
            // Commits pending edits before the right tab changes; the same order is used in all
            // three right tab handlers.
            CommitFocusedControlBindings();
            ViewModel?.SwitchRightTabCommand.Execute("order");
        }
        private void RightTab_Delivery_Click(object sender, MouseButtonEventArgs e)
        {
            CommitFocusedControlBindings();
            ViewModel?.SwitchRightTabCommand.Execute("delivery");
        }
        private void RightTab_Discount_Click(object sender, MouseButtonEventArgs e)
        {
            CommitFocusedControlBindings();
            ViewModel?.SwitchRightTabCommand.Execute("discount");
        }
    }
}
