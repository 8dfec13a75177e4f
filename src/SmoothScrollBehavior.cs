/*
 * SmoothScrollBehavior eases mouse-wheel scrolling on an element through an IsEnabled attached
 * property. Turning it on subscribes to PreviewMouseWheel and Unloaded. Each wheel event finds the
 * first ScrollViewer in the element's visual subtree, moves a per-element target offset, and
 * starts a per-frame loop that eases VerticalOffset toward that target. The per-element state is
 * kept in a private attached property; turning the behavior off runs Detach, which unsubscribes,
 * stops the animation and clears that state. Unloading only stops the animation and clears that state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelviRo
{
    /// <summary>
    /// Attached property to enable smooth mouse-wheel scrolling on any panel.
    /// Intercepts discrete wheel clicks and interpolates the scroll position
    /// over several frames for a liquid, butter-smooth feel.
    /// </summary>
    public static class SmoothScrollBehavior
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached(
                Resources2.UiStrings.GE(),
                typeof(bool),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(false, HandleIsEnabledChanged));

        /// <summary>
        /// Each 120-unit wheel notch moves the target by 48 units.
        /// </summary>
        private const double ScrollPerClick = 48.0;
        /// <summary>
        /// Each frame covers 15% of the remaining distance. Example: 48 units left shrinks by 0.85
        /// per frame and falls below 0.5 after about 29 frames, when it snaps.
        /// </summary>
        private const double SmoothingFactor = 0.15;
        private const double StopThreshold = 0.5;

        /// <summary>
        /// Binds one target offset to one ScrollViewer. IsAnimating makes sure the Rendering
        /// handler is added at most once and removed only if it was added.
        /// </summary>
        private sealed class SmoothScrollState
        {
            public ScrollViewer ScrollViewer { get; }
            public double TargetOffset { get; set; }
            public bool IsAnimating { get; private set; }

            public SmoothScrollState(ScrollViewer scrollViewer)
            {
                ScrollViewer = scrollViewer;
                TargetOffset = scrollViewer.VerticalOffset;
            }

            public void StartAnimation()
            {
                if (IsAnimating)
                    return;

                IsAnimating = true;
                // CompositionTarget.Rendering is static, so it keeps this state referenced until
                // StopAnimation unsubscribes.
                CompositionTarget.Rendering += onAnimate;
            }

            public void StopAnimation()
            {
                if (!IsAnimating)
                    return;

                IsAnimating = false;
                CompositionTarget.Rendering -= onAnimate;
            }

            private void onAnimate(object sender, System.EventArgs e)
            {
                double current = ScrollViewer.VerticalOffset;
                double delta = TargetOffset - current;

                if (Math.Abs(delta) < StopThreshold)
                {
                    // Easing alone never lands exactly on the target, so the last step snaps to it
                    // and ends the per-frame work.
                    ScrollViewer.ScrollToVerticalOffset(TargetOffset);
                    StopAnimation();
                    return;
                }

                double newOffset = current + (delta * SmoothingFactor);
                ScrollViewer.ScrollToVerticalOffset(newOffset);
            }
        }

        private static readonly DependencyProperty SmoothScrollStateProperty =
            DependencyProperty.RegisterAttached(
                Resources2.UiStrings.Ge(),
                typeof(SmoothScrollState),
                typeof(SmoothScrollBehavior),
                new PropertyMetadata(null));

        public static bool GetIsEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(IsEnabledProperty, value);
        }

        private static void HandleIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is UIElement element))
                return;

            if ((bool)e.NewValue)
            {
                // The tunneling preview event reaches this handler before the inner ScrollViewer
                // handles the wheel itself.
                element.PreviewMouseWheel += OnPreviewMouseWheel;

                // Clean up when the element is unloaded to avoid leaks
                if (element is FrameworkElement fe)
                    fe.Unloaded += OnElementUnloaded;
            }
            else
            {
                // Turning the behavior off clears everything the enable path and the wheel handler
                // set up.
                Detach(element);
            }
        }

        private static void OnElementUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var state = (SmoothScrollState)element.GetValue(SmoothScrollStateProperty);
            if (state != null)
            {
                state.StopAnimation();
                element.ClearValue(SmoothScrollStateProperty);
            }
        }

        private static void Detach(UIElement element)
        {
            element.PreviewMouseWheel -= OnPreviewMouseWheel;

            if (element is FrameworkElement fe)
                fe.Unloaded -= OnElementUnloaded;

            var state = (SmoothScrollState)element.GetValue(SmoothScrollStateProperty);
            if (state != null)
            {
                state.StopAnimation();
                element.ClearValue(SmoothScrollStateProperty);
            }
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is UIElement element))
                return;

            var scrollViewer = FindScrollViewer(element);
            if (scrollViewer == null)
                return;

            var state = (SmoothScrollState)element.GetValue(SmoothScrollStateProperty);
            // State is rebuilt when the subtree now yields a different ScrollViewer, and the old
            // animation is stopped first so two loops never run at once.
            if (state == null || !ReferenceEquals(state.ScrollViewer, scrollViewer))
            {
                state?.StopAnimation();
                state = new SmoothScrollState(scrollViewer);
                element.SetValue(SmoothScrollStateProperty, state);
            }

            // While idle, the target is resynced so a scroll made by other means is not undone.
            // While animating, further notches add onto the pending target, so two quick notches
            // down (Delta -240) add 96.
            if (!state.IsAnimating)
                state.TargetOffset = scrollViewer.VerticalOffset;

            // e.Delta is 120 per wheel click (standard Windows notch)
            state.TargetOffset -= (e.Delta / 120.0) * ScrollPerClick;

            // Clamp to valid scroll range
            state.TargetOffset = Math.Max(0, Math.Min(state.TargetOffset, scrollViewer.ScrollableHeight));

            // Does nothing if the loop is already running; the new target is picked up on the next
            // frame.
            state.StartAnimation();
            // Marking the event handled stops the ScrollViewer's own step scroll from also
            // applying.
            e.Handled = true;
        }

        /// <summary>
        /// Walks the visual tree downward to find the first ScrollViewer descendant.
        /// If the element itself is a ScrollViewer, returns it directly.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject element)
        {
            // Depth-first: the element itself is checked, then its children in order, and the
            // first match wins. When none is found, the wheel handler returns without handling the
            // event.
            if (element is ScrollViewer sv)
                return sv;

            int childCount = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < childCount; i++)
            {
                var result = FindScrollViewer(VisualTreeHelper.GetChild(element, i));
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
