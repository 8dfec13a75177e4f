/*
 * Declares two small position records nested in DocumentView: CaretField pins a segment
 * occurrence, field, component and repetition together with a text selection range, and
 * ClickedLocation names a segment occurrence, field and field repetition as a value type.
 */
using ApiPayloads;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace WelviRo
{
    public partial class DocumentView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// SelectStart and SelectLength give a character range, kept beside the structural
        /// coordinates they belong to.
        /// </summary>
        internal sealed record class CaretField(
            string SegmentName,
            int SegmentRepetition,
            int FieldIndex,
            int ComponentIndex,
            int RepetitionIndex,
            int SelectStart,
            int SelectLength);

        private readonly record struct ClickedLocation(
            string Segment,
            int SegmentRepetition,
            int FieldIndex,
            int FieldRepetition);
    }
}
