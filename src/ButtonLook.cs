/*
 * Registers four attached brush properties for hover, pressed, edge and highlight colours, with
 * the static Get and Set pairs that WPF's XAML reader expects for attached properties. The class
 * only stores values: it registers no change callback and no layout or render flag. A brush
 * therefore has an effect only where a style or template reads it.
 */
using System.Windows;
using System.Windows.Media;

namespace WelviRo
{
    /// <summary>
    /// Attached brushes that give buttons a consistent hover, pressed, border, and focus look
    /// without repeating a hover trigger on each button.
    /// </summary>
    public static class ButtonLook
    {
        /// <summary>
        /// The metadata gives a null default and no inheritance, so an element that never sets the
        /// value reads null from the getter.
        /// </summary>
        public static readonly DependencyProperty HoverBackgroundProperty =
            DependencyProperty.RegisterAttached(
                "HoverBackground",
                typeof(System.Windows.Media.Brush),
                typeof(ButtonLook),
                new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Same registration as HoverBackground; the four properties differ only in name.
        /// </summary>
        public static readonly DependencyProperty PressedBackgroundProperty =
            DependencyProperty.RegisterAttached(
                "PressedBackground",
                typeof(System.Windows.Media.Brush),
                typeof(ButtonLook),
                new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty EdgeProperty =
            DependencyProperty.RegisterAttached(
                "Edge",
                typeof(System.Windows.Media.Brush),
                typeof(ButtonLook),
                new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        public static readonly DependencyProperty HighlightProperty =
            DependencyProperty.RegisterAttached(
                "Highlight",
                typeof(System.Windows.Media.Brush),
                typeof(ButtonLook),
                new FrameworkPropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// The cast cannot fail on a stored value, because registration with the Brush type makes
        /// SetValue reject anything else, and an unset property returns null.
        /// </summary>
        public static System.Windows.Media.Brush GetHoverBackground(DependencyObject o) =>
            (System.Windows.Media.Brush)o.GetValue(HoverBackgroundProperty);
        public static void SetHoverBackground(DependencyObject o, System.Windows.Media.Brush value) =>
            o.SetValue(HoverBackgroundProperty, value);

        public static System.Windows.Media.Brush GetPressedBackground(DependencyObject o) =>
            (System.Windows.Media.Brush)o.GetValue(PressedBackgroundProperty);
        public static void SetPressedBackground(DependencyObject o, System.Windows.Media.Brush value) =>
            o.SetValue(PressedBackgroundProperty, value);

        public static System.Windows.Media.Brush GetEdge(DependencyObject o) =>
            (System.Windows.Media.Brush)o.GetValue(EdgeProperty);
        public static void SetEdge(DependencyObject o, System.Windows.Media.Brush value) =>
            o.SetValue(EdgeProperty, value);

        public static System.Windows.Media.Brush GetHighlight(DependencyObject o) =>
            (System.Windows.Media.Brush)o.GetValue(HighlightProperty);
        public static void SetHighlight(DependencyObject o, System.Windows.Media.Brush value) =>
            o.SetValue(HighlightProperty, value);
    }
}
