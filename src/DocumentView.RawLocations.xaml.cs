/*
 * Maps character positions in the raw message text to HL7 locations and drives the selection and
 * editing that follow from them. The three parsers work the same way: split on the platform
 * newline, find the line holding the index, then count field, repetition and component separators
 * before it. MSH field numbers get one added because MSH-1 is the field separator itself. A
 * right-click or keyboard-opened menu stores a location in _rightClickedLocation, and the menu
 * handlers read it back. Each edit rewrites the raw text, rebuilds the view model, then notifies
 * the sibling view and the main window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelviRo
{
    public partial class DocumentView : UserControl
    {
        /// <summary>
        /// Returns a label such as "PID-3" or "PID-5.2" for the character at charIndex, the segment
        /// name alone when the index is in the name, or null when the line is too short or has no
        /// separator after a name. Example: in "PID|1|Smith^John" with charIndex on 'J' (12), the
        /// separators at 3 and 5 give field 2, and the '^' at 11 gives component 2, so the result
        /// is "PID-2.2".
        /// </summary>
        internal static string? FieldLocationAt(string text, int charIndex)
        {
            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            var encoding = Hl7EncodingCharacters.FromLines(lines);
            int pos = 0;
            string? lineContent = null;
            int lineCharIdx = 0;
            // Walks the lines keeping pos as the absolute offset of each line start. The index
            // just past a line's last character still belongs to that line, and the last line
            // takes any index beyond the text.
            for (int i = 0; i < lines.Length; i++)
            {
                int lineEnd = pos + lines[i].Length;
                if (charIndex <= lineEnd || i == lines.Length - 1)
                { lineContent = lines[i]; lineCharIdx = charIndex - pos; break; }
                // Steps over the newline sequence as well, so pos stays aligned with the indexes
                // of the undivided text.
                pos += lines[i].Length + Environment.NewLine.Length;
            }
            if (lineContent == null || lineContent.Length < 3) return null;
            int firstSep = lineContent.IndexOf(encoding.FieldSeparator);
            if (firstSep < 1) return null;
            var segName = lineContent.Substring(0, firstSep);
            bool isMsh = segName.Equals("MSH", StringComparison.OrdinalIgnoreCase);
            // For MSH, the first separator character is itself field 1, so the index sitting on it
            // is reported directly.
            if (isMsh && lineCharIdx == firstSep) return segName + "-1";
            // An index on a separator is moved past it, so the separator counts as lying before
            // the index. The character after it then belongs to the next field.
            if (lineCharIdx < lineContent.Length && lineContent[lineCharIdx] == encoding.FieldSeparator) lineCharIdx++;
            int fieldNum = 0, fieldStart = 0, fieldEnd = lineContent.Length;
            for (int i = 0; i < lineContent.Length; i++)
            {
                if (lineContent[i] == encoding.FieldSeparator)
                {
                    // Counts separators before the index and remembers where the field containing
                    // it starts. The first separator at or after the index closes the field.
                    if (i < lineCharIdx) { fieldNum++; fieldStart = i + 1; }
                    else { fieldEnd = i; break; }
                }
            }
            // Without this, MSH numbering would run one behind, for example "MSH|x|APP" with the
            // index in "APP" would give 2 instead of MSH-3.
            if (isMsh && fieldNum > 0) fieldNum++;
            int compNum = 0;
            // Components are not counted in the segment name or in MSH-2, whose characters are the
            // encoding characters themselves.
            if (fieldNum > 0 && (!isMsh || fieldNum != 2))
            {
                for (int i = fieldStart; i < fieldEnd && i < lineCharIdx; i++)
                {
                    // A repetition separator restarts the count, so only components of the current
                    // repetition are numbered.
                    if (lineContent[i] == encoding.RepetitionSeparator) compNum = 0;
                    else if (lineContent[i] == encoding.ComponentSeparator) compNum++;
                }
                // One separator before the index means component 2, two mean component 3. With
                // none, the index is in the first or only component and the plain field label is
                // returned.
                if (compNum > 0) compNum++;
            }
            if (fieldNum == 0) return segName;
            if (compNum > 0) return segName + "-" + fieldNum + "." + compNum;
            return segName + "-" + fieldNum;
        }

        /// <summary>
        /// Closing the popup and clearing the last tooltip text means the next hover shows the
        /// popup again even for the same location.
        /// </summary>
        private void RawMessageBox_MouseLeave(object sender, MouseEventArgs e)
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
        }

        private void ShowAllRawRows_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel == null) return;
            // The override covers the whole window while every raw row is materialised.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                ViewModel.ShowEveryRawRow();
            }
            finally
            {
                // Resetting at ContextIdle rather than at once keeps the wait cursor up until the
                // dispatcher has worked through higher-priority work queued by the call, such as
                // layout and rendering.
                Dispatcher.InvokeAsync(() => Mouse.OverrideCursor = null, DispatcherPriority.ContextIdle);
            }
        }

        private void RawMessageBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ViewModel == null) return;
            var loc = FieldAtCaret(RawMessageBox.Text, RawMessageBox.CaretIndex);
            if (loc == null) return;
            // The caret is already placed on the double-clicked character, so the caret parser
            // gives the location and the character range to select.
            var (segment, segmentRepetition, fieldIndex, componentIndex, fieldRepetition, charStart, charLength) = loc;
            // Both flags stay raised only while the tree or table selection changes. The finally
            // block lowers them even if selection throws.
            _suppressTreeHighlight = true;
            _suppressTableHighlight = true;
            try
            {
                if (ViewModel.IsTreeViewMode)
                {
                    ExpandAndSelectTreeViewItem(segment, segmentRepetition, fieldIndex, componentIndex, false, fieldRepetition);
                }
                else
                {
                    SelectTableViewRow(segment, segmentRepetition, fieldIndex, componentIndex, fieldRepetition);
                }
            }
            finally
            {
                _suppressTreeHighlight = false;
                _suppressTableHighlight = false;
            }
            // A range longer than MaxSelectionLength becomes a zero-length selection, leaving just
            // the caret at its start.
            if (charLength > MaxSelectionLength) charLength = 0;
            RawMessageBox.Select(charStart, charLength);
            // Marks the event handled so later handlers on its route do not act on the
            // double-click.
            e.Handled = true;
        }

        /// <summary>
        /// Like FieldLocationAt but returns the parts as numbers plus the absolute start and length
        /// of the innermost element at the caret. It has no step over a separator under the caret,
        /// so a caret right before a '|' stays in the field that the separator closes. Example:
        /// "PID|1|A~B^C" with the caret on 'C' (10) yields field 2, repetition 2, component 2,
        /// start pos+10, length 1.
        /// </summary>
        internal static CaretField? FieldAtCaret(string text, int caretIndex)
        {
            if (string.IsNullOrEmpty(text)) return null;

            var lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            var encoding = Hl7EncodingCharacters.FromLines(lines);

            int pos = 0;
            int lineIndex = 0;
            string? lineContent = null;
            int lineCharIdx = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                int lineEnd = pos + lines[i].Length;
                if (caretIndex <= lineEnd || i == lines.Length - 1)
                { lineIndex = i; lineContent = lines[i]; lineCharIdx = caretIndex - pos; break; }
                pos += lines[i].Length + Environment.NewLine.Length;
            }
            if (lineContent == null || lineContent.Length < 3) return null;
            int firstSep = lineContent.IndexOf(encoding.FieldSeparator);
            if (firstSep < 1) return null;
            var segName = lineContent.Substring(0, firstSep);
            int segRep = 0;
            // segRep is the 1-based occurrence of this segment name up to and including the caret
            // line, for example 3 for the third OBX line. The comparison ignores case.
            for (int i = 0; i <= lineIndex; i++)
            {
                int fs = lines[i].IndexOf(encoding.FieldSeparator);
                if (fs > 0 && lines[i].Substring(0, fs).Equals(segName, StringComparison.OrdinalIgnoreCase)) segRep++;
            }
            int fieldNum = 0, fieldStart = 0, fieldEnd = lineContent.Length;
            bool isMsh = segName.Equals("MSH", StringComparison.OrdinalIgnoreCase);
            int idx = 0;
            while (idx < lineContent.Length)
            {
                int sepPos = lineContent.IndexOf(encoding.FieldSeparator, idx);
                if (sepPos < 0) break;
                // idx resumes after each separator so that IndexOf finds the next one. fieldStart
                // ends up just after the last separator before the caret.
                if (sepPos < lineCharIdx) { fieldNum++; fieldStart = sepPos + 1; idx = sepPos + 1; }
                else { fieldEnd = sepPos; break; }
            }
            if (isMsh && fieldNum > 0) fieldNum++;

            int fieldRepIndex = 0;
            int repStart = fieldStart;
            int repEnd = fieldEnd;
            // Repetitions and components are split only inside a real field. MSH-2 is excluded so
            // its encoding characters are not taken as separators.
            bool isSplittableField = fieldNum > 0 && (!isMsh || fieldNum != 2);
            if (isSplittableField)
            {
                int repIndex = 0;
                bool hasSeparator = false;
                idx = fieldStart;
                while (idx < fieldEnd)
                {
                    int repPos = lineContent.IndexOf(encoding.RepetitionSeparator, idx);
                    // A repetition separator at or beyond fieldEnd belongs to a later field, so
                    // the search stops there.
                    if (repPos < 0 || repPos >= fieldEnd) break;
                    hasSeparator = true;
                    if (repPos < lineCharIdx) { repIndex++; repStart = repPos + 1; idx = repPos + 1; }
                    else { repEnd = repPos; break; }
                }
                // fieldRepIndex stays 0 when the field has no repetition separator at all;
                // otherwise it is 1-based.
                if (hasSeparator) fieldRepIndex = repIndex + 1;
            }
            int compNum = 0;
            int compStart = repStart;
            int compEnd = repEnd;
            if (isSplittableField)
            {
                int compIndex = 0;
                idx = repStart;
                // Components are searched only between repStart and repEnd, so separators in other
                // repetitions of the same field are ignored.
                while (idx < repEnd)
                {
                    int compPos = lineContent.IndexOf(encoding.ComponentSeparator, idx);
                    if (compPos < 0 || compPos >= repEnd) break;
                    if (compPos < lineCharIdx) { compIndex++; compStart = compPos + 1; idx = compPos + 1; }
                    else { compEnd = compPos; break; }
                }
                // Only a component separator before the caret sets a component number. With the
                // caret in the first component, the whole repetition is selected instead.
                if (compIndex > 0) compNum = compIndex + 1;
            }
            int absStart;
            int length;
            if (compNum > 0)
            {
                absStart = pos + compStart;
                length = compEnd - compStart;
            }
            else if (fieldNum > 0)
            {
                absStart = pos + repStart;
                length = repEnd - repStart;
            }
            else
            {
                // With the caret in the segment name, the whole line is selected.
                absStart = pos;
                length = lineContent.Length;
            }

            return new CaretField(segName, segRep, fieldNum, compNum, fieldRepIndex, absStart, length);
        }

        private void RawMessageBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stored before the menu opens so the menu handlers act on the clicked spot rather
            // than on the caret. It becomes null when the point is not over text.
            _rightClickedLocation = TryGetRawLocationAtPoint(e.GetPosition(RawMessageBox), out var loc) ? loc : null;
        }

        private void RawMessageBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // WPF reports both cursor coordinates as -1 when the menu is opened from the keyboard,
            // so the caret position is used instead.
            if (e.CursorLeft < 0 && e.CursorTop < 0)
                _rightClickedLocation = TryGetRawClickLocation(RawMessageBox.CaretIndex, out var loc) ? loc : null;

            bool hasContent = ViewModel != null && !string.IsNullOrEmpty(RawMessageBox.Text);
            bool showSegment = false, showField = false;
            if (hasContent && _rightClickedLocation is { } clickedLocation)
            {
                // Field 0 means the segment name was hit and segment items are offered. Any other
                // field number offers the field items.
                if (clickedLocation.FieldIndex == 0)
                {
                    showSegment = !string.IsNullOrEmpty(clickedLocation.Segment);
                    if (showSegment)
                    {
                        DuplicateSegmentMenuItem.Header = "Duplicate " + clickedLocation.Segment + " Segment";
                        DeleteSegmentMenuItem.Header = "Delete " + clickedLocation.Segment + " Segment";
                    }
                }
                else
                {
                    // MSH-1 and MSH-2 hold the separator and encoding characters, so no field
                    // items are shown for them.
                    if (!IsProtectedMshField(clickedLocation))
                    {
                        showField = true;
                        var fieldLabel = FieldDisplayLabel(clickedLocation);
                        AddFieldMenuItem.Header = "Add Field Before " + fieldLabel;
                        DeleteFieldMenuItem.Header = "Delete Field " + fieldLabel;
                        DuplicateFieldMenuItem.Header = "Duplicate Field " + fieldLabel;
                    }
                }
            }
            DuplicateSegmentMenuItem.Visibility = showSegment ? Visibility.Visible : Visibility.Collapsed;
            DeleteSegmentMenuItem.Visibility = showSegment ? Visibility.Visible : Visibility.Collapsed;
            DuplicateFieldMenuItem.Visibility = showField ? Visibility.Visible : Visibility.Collapsed;
            AddFieldMenuItem.Visibility = showField ? Visibility.Visible : Visibility.Collapsed;
            DeleteFieldMenuItem.Visibility = showField ? Visibility.Visible : Visibility.Collapsed;
            // The separator is collapsed together with all items, so no stray divider is left when
            // nothing is offered.
            SegmentMenuSeparator.Visibility = (showSegment || showField) ? Visibility.Visible : Visibility.Collapsed;
        }

        private static bool IsProtectedMshField(ClickedLocation loc)
        {
            return loc.Segment.Equals("MSH", StringComparison.OrdinalIgnoreCase) && loc.FieldIndex <= 2;
        }

        private static string FieldDisplayLabel(ClickedLocation loc)
        {
            // Example: PID field 3 in repetition 2 becomes "PID-3(2)". With repetition 0 it
            // becomes "PID-3".
            return loc.FieldRepetition > 0
                ? loc.Segment + "-" + loc.FieldIndex + "(" + loc.FieldRepetition + ")"
                : loc.Segment + "-" + loc.FieldIndex;
        }

        /// <summary>
        /// These handlers are async void because they are event handlers. Each returns quietly when
        /// no location was stored.
        /// </summary>
        private async void DuplicateSegment_Click(object sender, RoutedEventArgs e)
        {
            if (_rightClickedLocation == null) return;
            var (segment, segmentRepetition, _, _) = _rightClickedLocation.Value;
            await DoDuplicateSegmentAsync(segment, segmentRepetition);
        }

        private async void DeleteSegment_Click(object sender, RoutedEventArgs e)
        {
            if (_rightClickedLocation == null) return;
            var (segment, segmentRepetition, _, _) = _rightClickedLocation.Value;
            await DoDeleteSegmentAsync(segment, segmentRepetition);
        }

        private async void DuplicateField_Click(object sender, RoutedEventArgs e)
        {
            if (_rightClickedLocation == null) return;
            var (segment, segmentRepetition, fieldIndex, fieldRepetition) = _rightClickedLocation.Value;
            await DoDuplicateFieldAsync(segment, segmentRepetition, fieldIndex, fieldRepetition);
        }

        private async void DeleteField_Click(object sender, RoutedEventArgs e)
        {
            if (_rightClickedLocation == null) return;
            var (segment, segmentRepetition, fieldIndex, fieldRepetition) = _rightClickedLocation.Value;
            await DoDeleteFieldAsync(segment, segmentRepetition, fieldIndex, fieldRepetition);
        }

        private static IReadOnlyList<string> GetComponentNamesForField(string segment, int fieldIndex, string version)
            => Hl7FieldNames.ResolveComponentNames(segment, fieldIndex, version);

        private static string GetMessageVersion(string? raw)
            => Hl7Msh.GetVersion(raw);

        /// <summary>
        /// GetCharacterIndexFromPoint is called with snapping on, so it returns the nearest
        /// character even for a point beside or below the text. The vertical check against that
        /// character's rectangle then rejects clicks more than one unit above or below the line.
        /// </summary>
        private bool TryGetRawLocationAtPoint(Point point, out ClickedLocation loc)
        {
            loc = default;
            if (string.IsNullOrEmpty(RawMessageBox.Text))
                return false;
            var charIndex = RawMessageBox.GetCharacterIndexFromPoint(point, true);
            if (charIndex < 0)
                return false;

            // Any exception from GetRectFromCharacterIndex skips the vertical check, and the
            // location is still computed from the index.
            try
            {
                var charRect = RawMessageBox.GetRectFromCharacterIndex(charIndex);
                if (!charRect.IsEmpty)
                {
                    const double tolerance = 1.0;
                    if (point.Y < charRect.Top - tolerance || point.Y > charRect.Bottom + tolerance)
                        return false;
                }
            }
            catch
            {
            }

            return TryGetRawClickLocation(charIndex, out loc);
        }

        /// <summary>
        /// Finds the segment, its occurrence number, field number and field repetition for
        /// charIndex, without components. Encoding characters come from the whole message text here
        /// rather than from the split lines.
        /// </summary>
        private bool TryGetRawClickLocation(int charIndex, out ClickedLocation loc)
        {
            loc = default;
            var rawText = RawMessageBox.Text;
            if (string.IsNullOrEmpty(rawText) || charIndex < 0)
                return false;

            var encoding = Hl7EncodingCharacters.FromMessage(rawText);
            var fieldSeparator = encoding.FieldSeparator;
            var repetitionSeparator = encoding.RepetitionSeparator;

            var rawLines = rawText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            int pos = 0;
            string? lineContent = null;
            int lineIndex = 0;
            int lineCharIdx = 0;
            for (int i = 0; i < rawLines.Length; i++)
            {
                int lineEnd = pos + rawLines[i].Length;
                if (charIndex <= lineEnd || i == rawLines.Length - 1)
                { lineContent = rawLines[i]; lineIndex = i; lineCharIdx = charIndex - pos; break; }
                pos += rawLines[i].Length + Environment.NewLine.Length;
            }
            if (lineContent == null) return false;

            var firstSepPos = lineContent.IndexOf(fieldSeparator);
            if (firstSepPos < 1) return false;
            var segName = lineContent.Substring(0, firstSepPos);

            // Only names of 2 to 4 letters or digits are taken as segment names, so other lines
            // with a separator give no location.
            if (segName.Length < 2 || segName.Length > 4 || !segName.All(char.IsLetterOrDigit))
                return false;

            int segRep = 0;
            for (int i = 0; i <= lineIndex; i++)
            {
                int fs = rawLines[i].IndexOf(fieldSeparator);
                if (fs > 0 && rawLines[i].Substring(0, fs).Equals(segName, StringComparison.OrdinalIgnoreCase)) segRep++;
            }
            if (segRep < 1) return false;

            bool isMsh = segName.Equals("MSH", StringComparison.OrdinalIgnoreCase);

            // A click on a separator is moved into the following field, except on MSH's first
            // separator. That one is left in place, so no separator precedes it, fieldNum stays 0
            // and the MSH segment itself is reported.
            if ((!isMsh || lineCharIdx != firstSepPos) && lineCharIdx < lineContent.Length && lineContent[lineCharIdx] == fieldSeparator) lineCharIdx++;

            int fieldNum = 0;
            int fieldStart = 0;
            int fieldEnd = lineContent.Length;
            int idx = 0;
            while (idx < lineContent.Length)
            {
                int sepPos = lineContent.IndexOf(fieldSeparator, idx);
                if (sepPos < 0) break;
                if (sepPos < lineCharIdx)
                {
                    fieldNum++;
                    fieldStart = sepPos + 1;
                    idx = sepPos + 1;
                }
                else
                {
                    fieldEnd = sepPos;
                    break;
                }
            }
            if (isMsh && fieldNum > 0) fieldNum++;
            // A click in the segment name gives a segment-level location with field and repetition
            // 0, which the menu uses to offer segment items.
            if (fieldNum == 0)
            {
                loc = new ClickedLocation(segName, segRep, 0, 0);
                return true;
            }

            // Repetition separators: count the repetitions before the click within the field
            int fieldRepIndex = 0;
            int repIndex = 0;
            bool hasSeparator = false;
            idx = fieldStart;
            // Example: in "A~B~C" a click in C finds two separators before it, so repIndex is 2
            // and the field repetition is 3.
            while (idx < fieldEnd)
            {
                int repPos = lineContent.IndexOf(repetitionSeparator, idx);
                if (repPos < 0 || repPos >= fieldEnd) break;
                hasSeparator = true;
                // The loop keeps running to a separator after the click only to learn that the
                // field repeats at all.
                if (repPos >= lineCharIdx) break;
                repIndex++;
                idx = repPos + 1;
            }
            if (hasSeparator) fieldRepIndex = repIndex + 1;

            loc = new ClickedLocation(segName, segRep, fieldNum, fieldRepIndex);
            return true;
        }

        /// <summary>
        /// Table labels carry a "[n]" suffix only when the segment occurs more than once.
        /// Occurrences are counted first from header rows, which are the rows whose Field has no
        /// '-'.
        /// </summary>
        private void SelectTableViewRow(string segment, int segmentRepetition, int fieldIndex, int componentIndex, int fieldRepetitionIndex = 0)
        {
            if (ViewModel == null) return;

            // Count segment header rows for this segment in table view
            int targetSegmentCount = 0;
            foreach (var row in ViewModel.ParsedTableRows)
            {
                bool isFieldRow = row.Field.Contains('-');
                if (!isFieldRow)
                {
                    string rowSegName = ExtractSegmentFromHeader(row.Field);
                    if (rowSegName.Equals(segment, StringComparison.OrdinalIgnoreCase))
                        targetSegmentCount++;
                }
            }

            // Find the closest matching row: exact match first, then the field row, then a component row
            string exactTarget;
            if (fieldIndex <= 0)
            {
                // Segment-only header selection
                exactTarget = targetSegmentCount <= 1 ? segment : $"{segment}[{segmentRepetition}]";
            }
            else if (componentIndex > 0)
            {
                exactTarget = targetSegmentCount <= 1 ? $"{segment}-{fieldIndex}.{componentIndex}" : $"{segment}-{fieldIndex}.{componentIndex}[{segmentRepetition}]";
            }
            else
            {
                exactTarget = targetSegmentCount <= 1 ? $"{segment}-{fieldIndex}" : $"{segment}-{fieldIndex}[{segmentRepetition}]";
            }

            // componentRowPrefix and componentRowSuffix together match any component row of the
            // requested field in the same segment occurrence, such as "OBX-5.1[2]".
            string componentRowPrefix = $"{segment}-{fieldIndex}.";
            string componentRowSuffix = targetSegmentCount <= 1
                ? ""
                : $"[{segmentRepetition}]";
            string? fieldRowTarget = componentIndex > 0
                ? (targetSegmentCount <= 1
                    ? $"{segment}-{fieldIndex}"
                    : $"{segment}-{fieldIndex}[{segmentRepetition}]")
                : null;

            Hl7TableRow? componentFallback = null;
            Hl7TableRow? fieldFallback = null;
            // One pass looks for the exact row and remembers both fallbacks. The preference is the
            // exact row, then the field row when a component was asked for, then the first
            // component row when a field was asked for.
            foreach (var row in ViewModel.ParsedTableRows)
            {
                // Exact match
                if (row.Field == exactTarget && row.FieldRepetitionIndex == fieldRepetitionIndex)
                {
                    ParsedTable.SelectedItem = row;
                    ScrollParsedTableToTop(row);
                    return;
                }
                // Field row of the requested component
                if (fieldRowTarget != null && fieldFallback == null && row.Field == fieldRowTarget && row.FieldRepetitionIndex == fieldRepetitionIndex)
                {
                    fieldFallback = row;
                }
                // First component row of the requested field
                if (componentIndex == 0 && componentFallback == null && row.Field.StartsWith(componentRowPrefix) && row.Field.EndsWith(componentRowSuffix) && row.FieldRepetitionIndex == fieldRepetitionIndex)
                {
                    componentFallback = row;
                }
            }

            if (fieldFallback != null)
            {
                ParsedTable.SelectedItem = fieldFallback;
                ScrollParsedTableToTop(fieldFallback);
                return;
            }

            if (componentFallback != null)
            {
                ParsedTable.SelectedItem = componentFallback;
                ScrollParsedTableToTop(componentFallback);
                return;
            }

            // Last fallback: select the same field at repetition 0
            if (fieldRepetitionIndex > 0)
            {
                SelectTableViewRow(segment, segmentRepetition, fieldIndex, componentIndex, 0);
            }
        }

        /// <summary>
        /// Takes the text before the first space as the segment name. A label with no space, or
        /// starting with one, is returned whole.
        /// </summary>
        private static string ExtractSegmentFromHeader(string field)
        {
            int space = field.IndexOf(' ');
            if (space <= 0)
            {
                return field;
            }
            return field.Substring(0, space);
        }

        /// <summary>
        /// Reads the integer between the first '(' and the first ')', for example "OBX (3)" gives
        /// 3. A missing pair or a non-number gives 1.
        /// </summary>
        private static int ExtractRepetitionFromHeader(string field)
        {
            int open = field.IndexOf('(');
            int close = field.IndexOf(')');
            if (open > 0 && close > open)
            {
                if (int.TryParse(field.Substring(open + 1, close - open - 1), out var rep))
                {
                    return rep;
                }
            }
            return 1;
        }
    }
}
