/*
 * An attached property rebuilds a TextBlock's inlines each time its list of example runs is set.
 * Each run becomes one Run element. The run's kind picks a theme brush by resource key, and
 * highlighted runs get a background brush. Resource references are used, so the colours follow the
 * theme when it changes while the window is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace WelviRo;

/// <summary>
/// Renders a StructureExampleView's coloured runs into a TextBlock's inlines.
/// Segment names and field separators take their theme brushes, other tokens
/// keep the default text colour; highlighted runs get a highlight background.
/// </summary>
public static class StructureExampleText
{
    public static readonly DependencyProperty RunsProperty =
        DependencyProperty.RegisterAttached(
            "Runs",
            typeof(IReadOnlyList<StructureExampleRun>),
            typeof(StructureExampleText),
            new PropertyMetadata(null, OnRunsChanged));

    public static IReadOnlyList<StructureExampleRun>? GetRuns(DependencyObject element) =>
        (IReadOnlyList<StructureExampleRun>?)element.GetValue(RunsProperty);

    public static void SetRuns(DependencyObject element, IReadOnlyList<StructureExampleRun>? value) =>
        element.SetValue(RunsProperty, value);

    private static void OnRunsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock textBlock)
            return;
        // The inlines are cleared before the new value is checked, so setting null empties the
        // text.
        textBlock.Inlines.Clear();
        if (e.NewValue is not IReadOnlyList<StructureExampleRun> runs)
            return;
        foreach (var piece in runs)
        {
            var inline = new Run(piece.Text);
            // Kinds not listed get no key and keep the TextBlock's inherited foreground.
            var colourKey = piece.Kind switch
            {
                StructureExampleRunKind.SegmentName => "PulseAccentBrush",
                StructureExampleRunKind.HeaderSegmentName => "PulseAccentHighlightBrush",
                StructureExampleRunKind.FieldSeparator => "PulseFieldSeparatorBrush",
                _ => null,
            };
            if (colourKey != null)
                inline.SetResourceReference(TextElement.ForegroundProperty, colourKey);
            if (piece.IsHighlight)
                inline.SetResourceReference(TextElement.BackgroundProperty, "PulseHighlightBrush");
            textBlock.Inlines.Add(inline);
        }
    }
}
