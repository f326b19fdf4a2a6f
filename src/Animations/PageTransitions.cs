/*
 * Replaces the page shown in a ContentControl with a new UserControl and animates the change using
 * WPF DoubleAnimations limited to TARGET_FPS. ApplyTransition picks a helper and a signed distance
 * from the TransitionType. The slide helpers put both pages in a temporary Grid inside the host,
 * animate transforms and opacity, then make the new page the host's sole content again. The fade
 * helper instead swaps content halfway through. The host's current content is the shared state: a
 * transition whose Grid has already been replaced neither shows its page nor calls onCompleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ralvelia.Animations
{
    /// <summary>
    /// Page transitions at 60fps
    /// Provides fade and slide effects
    /// </summary>
    public static class PageTransitions
    {
        /// <summary>
        /// Passed to Timeline.SetDesiredFrameRate for every animation, which caps how often WPF
        /// renders that timeline.
        /// </summary>
        private const int TARGET_FPS = 60;

        /// <summary>
        /// Performs transition between two pages with specified animation type
        /// </summary>
        public static void ApplyTransition(ContentControl host, UserControl newPage, TransitionType transitionType = TransitionType.FadeSlideLeft, Action? onCompleted = null)
        {
            // Only a UserControl counts as an old page. While a slide is running, the host holds
            // that slide's Grid, so this is null and the new page is shown at once; the running
            // slide then finds its Grid replaced and stays silent.
            var oldPage = host.Content as UserControl;

            if (oldPage == null)
            {
                // No transition if no old page
                host.Content = newPage;
                // The callback still runs on the no-animation path, so callers can rely on
                // onCompleted firing once whether or not a transition plays; only a transition
                // overtaken by a newer navigation does not report.
                onCompleted?.Invoke();
                return;
            }

            // An out-of-range TransitionType matches no case, so the host keeps its old content
            // and onCompleted is not called.
            switch (transitionType)
            {
                case TransitionType.Fade:
                    ApplyFadeTransition(host, oldPage, newPage, onCompleted);
                    break;
                // The sign of the distance sets the direction. Example: in a host 800 wide,
                // SlideLeft gets -800, so the new page moves from x = -800 to 0 while the old page
                // moves from 0 to 800. A host not yet laid out has ActualWidth 0, and the 180 ms
                // slide shows no motion.
                case TransitionType.SlideLeft:
                    ApplySlideTransition(host, oldPage, newPage, -host.ActualWidth, onCompleted);
                    break;
                case TransitionType.SlideRight:
                    ApplySlideTransition(host, oldPage, newPage, host.ActualWidth, onCompleted);
                    break;
                // Same as the horizontal slides, using ActualHeight and the Y axis.
                case TransitionType.SlideUp:
                    ApplySlideVerticalTransition(host, oldPage, newPage, -host.ActualHeight, onCompleted);
                    break;
                case TransitionType.SlideDown:
                    ApplySlideVerticalTransition(host, oldPage, newPage, host.ActualHeight, onCompleted);
                    break;
                // A fixed 30-pixel offset, independent of host size.
                case TransitionType.FadeSlideLeft:
                    ApplyFadeSlideTransition(host, oldPage, newPage, -30, onCompleted);
                    break;
                case TransitionType.FadeSlideRight:
                    ApplyFadeSlideTransition(host, oldPage, newPage, 30, onCompleted);
                    break;
            }
        }

        /// <summary>
        /// Runs in two 150 ms steps. The old page fades out while it is still the host's content;
        /// only then does the Completed handler swap in the new page and fade it in, so the change
        /// takes about 300 ms and uses no Grid.
        /// </summary>
        private static void ApplyFadeTransition(ContentControl host, UserControl oldPage, UserControl newPage, Action? onCompleted)
        {
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            Timeline.SetDesiredFrameRate(fadeOut, TARGET_FPS);

            fadeOut.Completed += (s, e) =>
            {
                host.Content = newPage;
                // Zeroed right after the swap, before the next render, so the page does not appear
                // at full opacity before its fade-in starts.
                newPage.Opacity = 0;

                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(150),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                Timeline.SetDesiredFrameRate(fadeIn, TARGET_FPS);

                fadeIn.Completed += (s2, e2) => onCompleted?.Invoke();
                newPage.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            };

            oldPage.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Both 180 ms moves share one easing and stay in step; only the incoming slide reports
        /// completion.
        /// </summary>
        private static void ApplySlideTransition(ContentControl host, UserControl oldPage, UserControl newPage, double slideDistance, Action? onCompleted)
        {
            // Replace Content with a Grid container so both old and new pages can animate simultaneously
            host.Content = null;
            var grid = new Grid();
            // The host was cleared first because a WPF element can have only one parent; adding
            // oldPage while it is still the host's content would throw. newPage is added second,
            // so it draws above the old page.
            grid.Children.Add(oldPage);
            grid.Children.Add(newPage);
            host.Content = grid;

            var oldTransform = new TranslateTransform();
            oldPage.RenderTransform = oldTransform;

            var newTransform = new TranslateTransform(slideDistance > 0 ? host.ActualWidth : -host.ActualWidth, 0);
            newPage.RenderTransform = newTransform;

            var easing = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var slideDuration = TimeSpan.FromMilliseconds(180);

            var slideOut = new DoubleAnimation
            {
                From = 0,
                To = -slideDistance,
                Duration = slideDuration,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(slideOut, TARGET_FPS);

            var slideIn = new DoubleAnimation
            {
                From = slideDistance > 0 ? host.ActualWidth : -host.ActualWidth,
                To = 0,
                Duration = slideDuration,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(slideIn, TARGET_FPS);

            slideIn.Completed += (s, e) =>
            {
                // The Grid must release newPage before the host can take it again, since an
                // element has one parent; Clear also detaches the old page.
                grid.Children.Clear();
                // A newer navigation may already have replaced the grid; then this page is not
                // shown and its completion is not reported.
                var isCurrent = host.Content == grid;
                if (isCurrent)
                    host.Content = newPage;
                // The transform is removed whether or not the page is shown, so the page sits at
                // its normal position if it is placed in a host again.
                newPage.RenderTransform = null;
                if (isCurrent)
                    onCompleted?.Invoke();
            };

            oldTransform.BeginAnimation(TranslateTransform.XProperty, slideOut);
            newTransform.BeginAnimation(TranslateTransform.XProperty, slideIn);
        }

        /// <summary>
        /// Vertical counterpart of the horizontal slide, with the same Grid, timing, completion
        /// check and cleanup, on TranslateTransform.Y.
        /// </summary>
        private static void ApplySlideVerticalTransition(ContentControl host, UserControl oldPage, UserControl newPage, double slideDistance, Action? onCompleted)
        {
            // Replace Content with a Grid container so both old and new pages can animate simultaneously
            host.Content = null;
            var grid = new Grid();
            grid.Children.Add(oldPage);
            grid.Children.Add(newPage);
            host.Content = grid;

            var oldTransform = new TranslateTransform();
            oldPage.RenderTransform = oldTransform;

            // Example: in a host 600 high, SlideDown gets 600, so the new page moves from y = 600
            // to 0 while the old page moves from 0 to -600.
            var newTransform = new TranslateTransform(0, slideDistance > 0 ? host.ActualHeight : -host.ActualHeight);
            newPage.RenderTransform = newTransform;

            var easing = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var slideDuration = TimeSpan.FromMilliseconds(180);

            var slideOut = new DoubleAnimation
            {
                From = 0,
                To = -slideDistance,
                Duration = slideDuration,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(slideOut, TARGET_FPS);

            var slideIn = new DoubleAnimation
            {
                From = slideDistance > 0 ? host.ActualHeight : -host.ActualHeight,
                To = 0,
                Duration = slideDuration,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(slideIn, TARGET_FPS);

            slideIn.Completed += (s, e) =>
            {
                grid.Children.Clear();
                var isCurrent = host.Content == grid;
                if (isCurrent)
                    host.Content = newPage;
                newPage.RenderTransform = null;
                if (isCurrent)
                    onCompleted?.Invoke();
            };

            oldTransform.BeginAnimation(TranslateTransform.YProperty, slideOut);
            newTransform.BeginAnimation(TranslateTransform.YProperty, slideIn);
        }

        /// <summary>
        /// Opacity and X animate together for 180 ms. The new page covers the full distance and the
        /// old page a third of it, and completion follows the new page's slide alone.
        /// </summary>
        private static void ApplyFadeSlideTransition(ContentControl host, UserControl oldPage, UserControl newPage, double slideDistance, Action? onCompleted)
        {
            // Replace Content with a Grid container so both old and new pages can animate simultaneously
            host.Content = null;
            var grid = new Grid();
            grid.Children.Add(oldPage);
            grid.Children.Add(newPage);
            host.Content = grid;

            // Setup transforms and initial states
            var oldTransform = new TranslateTransform();
            oldPage.RenderTransform = oldTransform;

            // Example for FadeSlideLeft: the distance is -30, so the new page starts at x = -30
            // and fully transparent and reaches 0 as it fades in, while the old page moves from 0
            // to 10 as it fades out.
            var newTransform = new TranslateTransform(slideDistance, 0);
            newPage.RenderTransform = newTransform;
            newPage.Opacity = 0;

            var easingOut = new QuadraticEase { EasingMode = EasingMode.EaseIn };
            var easingIn = new QuadraticEase { EasingMode = EasingMode.EaseOut };
            var animDuration = TimeSpan.FromMilliseconds(180);

            // Old page: fade out + slow slide
            var oldFadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = animDuration,
                EasingFunction = easingOut
            };
            Timeline.SetDesiredFrameRate(oldFadeOut, TARGET_FPS);

            var oldSlideOut = new DoubleAnimation
            {
                From = 0,
                To = -slideDistance / 3, // Slower slide for depth
                Duration = animDuration,
                EasingFunction = easingOut
            };
            Timeline.SetDesiredFrameRate(oldSlideOut, TARGET_FPS);

            // New page: fade in + fast slide
            var newFadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = animDuration,
                EasingFunction = easingIn
            };
            Timeline.SetDesiredFrameRate(newFadeIn, TARGET_FPS);

            var newSlideIn = new DoubleAnimation
            {
                From = slideDistance,
                To = 0,
                Duration = animDuration,
                EasingFunction = easingOut
            };
            Timeline.SetDesiredFrameRate(newSlideIn, TARGET_FPS);

            // Apply animations
            oldPage.BeginAnimation(UIElement.OpacityProperty, oldFadeOut);
            oldTransform.BeginAnimation(TranslateTransform.XProperty, oldSlideOut);
            newPage.BeginAnimation(UIElement.OpacityProperty, newFadeIn);
            
            // Complete when new page slide finishes
            newSlideIn.Completed += (s, e) =>
            {
                // As in the slides, the Grid gives up newPage before the host takes it again.
                grid.Children.Clear();
                var isCurrent = host.Content == grid;
                if (isCurrent)
                    host.Content = newPage;
                newPage.RenderTransform = null;
                // Also sets the page's own opacity to the fade-in's final value.
                newPage.Opacity = 1;
                if (isCurrent)
                    onCompleted?.Invoke();
            };
            
            // The three other animations were started earlier in this same call, so all four run
            // together, and the Completed handler is attached before this last one begins.
            newTransform.BeginAnimation(TranslateTransform.XProperty, newSlideIn);
        }
    }

    /// <summary>
    /// Each Slide and FadeSlide pair differs only by the sign of the distance that ApplyTransition
    /// passes; FadeSlideLeft is its default.
    /// </summary>
    public enum TransitionType
    {
        /// <summary>
        /// Fade in/out transition
        /// </summary>
        Fade,

        /// <summary>
        /// Horizontal slide
        /// </summary>
        SlideLeft,

        /// <summary>
        /// Horizontal slide in the opposite direction
        /// </summary>
        SlideRight,

        /// <summary>
        /// Vertical slide
        /// </summary>
        SlideUp,

        /// <summary>
        /// Vertical slide in the opposite direction
        /// </summary>
        SlideDown,

        /// <summary>
        /// Fade with depth (old page slides back)
        /// </summary>
        FadeSlideLeft,

        /// <summary>
        /// Fade with depth (old page slides back)
        /// </summary>
        FadeSlideRight
    }
}
