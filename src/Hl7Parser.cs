/*
 * Turns raw HL7 v2 text into a ParsedNode tree and answers positional queries over the same text.
 * ParseToTree splits the message into segment lines, labels each one, and hands every field to
 * CreateFieldNodes, which splits repetitions and passes each to CreateFieldValueNode for component
 * and sub-component children. Lines over 100,000 characters instead go through ParseLargeSegment,
 * which scans only the first five fields by index. The Extract methods read values by segment,
 * field, component and sub-component, optionally filtered by a condition field on the same segment
 * occurrence. Scanning helpers find message starts and detect, redact or copy out base64 data held
 * in component 5 of OBX-5.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using ApiPayloads;
using UiStrings = Resources2.UiStrings;

namespace WelviRo
{
    /// <summary>
    /// All members are static and the only shared state is the two read-only tables at the end;
    /// nothing here writes to them after initialization, so calls don't depend on each other or on
    /// any call order.
    /// </summary>
    public static class Hl7Parser
    {
        /// <summary>
        /// Segment terminator used by every Split in this class. Each method normalizes line
        /// endings first and splits with RemoveEmptyEntries, so blank lines and a trailing
        /// terminator yield no segment.
        /// </summary>
        private const char RecordSeparator = '\r';
        /// <summary>
        /// Length in characters above which ParseToTree hands a segment line to ParseLargeSegment
        /// instead of splitting it; a line of exactly 100,000 characters still takes the normal
        /// path.
        /// </summary>
        private const int LargeSegmentThreshold = 100000;
        /// <summary>
        /// ParseLargeSegment builds nodes for fields 1 through 5 only; anything after them is
        /// summarized in one note node.
        /// </summary>
        private const int MaxFieldsToScan = 5;
        /// <summary>
        /// Within ParseLargeSegment, a field of this many characters or more becomes a size
        /// placeholder; shorter fields are copied and shown as they are.
        /// </summary>
        private const int LargeFieldThreshold = 1000;
        /// <summary>
        /// Binary divisor for the placeholder size text: a field of 150,000 characters is shown as
        /// 146.48 KB.
        /// </summary>
        private const double KilobyteDivisor = 1024d;
        /// <summary>
        /// 1024 × 1024; the MB form is used once the quotient reaches 1.0, so 2,000,000 characters
        /// is shown as 1.91 MB and 1,048,576 as 1.00 MB.
        /// </summary>
        private const double MegabyteDivisor = 1048576d;
        /// <summary>
        /// ExtractBase64FromRawMessage skips OBX-5 fields of this length or less before looking for
        /// base64 in them.
        /// </summary>
        private const int MinLargeFieldThreshold = 1000;
        /// <summary>
        /// ExtractEmbeddedDataFromRawMessage uses this lower bar, so an OBX-5 of 101 characters is
        /// examined there but not by ExtractBase64FromRawMessage.
        /// </summary>
        private const int MinEmbeddedFieldLength = 100;
        /// <summary>
        /// IsLikelyBase64Pdf rejects spans shorter than this; callers that first test length &gt;
        /// 50 therefore need 51 characters or more.
        /// </summary>
        private const int MinBase64CheckLength = 50;
        /// <summary>
        /// Only this many leading characters are sampled, so the cost of a base64 check stays the
        /// same however long the data is.
        /// </summary>
        private const int Base64SampleLength = 100;
        /// <summary>
        /// Share of base64-alphabet characters the sample must strictly exceed: 96 of 100 passes,
        /// while 95 of 100 (exactly 0.95) fails.
        /// </summary>
        private const double Base64CharRatio = 0.95;
        /// <summary>
        /// Values longer than this avoid Split: CreateFieldValueNode checks OBX-5 structure by
        /// scanning, and RedactBase64 switches to a single StringBuilder pass.
        /// </summary>
        private const int VeryLargeValueThreshold = 50000;
        /// <summary>
        /// Component cap used when a field has no known data type or its type has no stored
        /// component count.
        /// </summary>
        private const int DefaultComponentsFallback = 25;
        /// <summary>
        /// Components must be longer than this to be redacted by RedactBase64; the base64 test
        /// itself also needs at least 50 characters.
        /// </summary>
        private const int MinBase64RedactionLength = 15;
        /// <summary>
        /// RedactSingleLargeValue copies components of 50 characters or fewer verbatim without
        /// sampling them.
        /// </summary>
        private const int ShortValueSkipThreshold = 50;
        /// <summary>
        /// IsMessageStartAt looks at most this many characters past the field separator for the
        /// separator that closes MSH-2.
        /// </summary>
        private const int MaxFieldScanLengthForEncodingChars = 8;
        /// <summary>
        /// MSH-2 must hold at least two characters before its closing separator for a message start
        /// to count.
        /// </summary>
        private const int MinEncodingCharCount = 2;

        /// <summary>
        /// Looks the key, formed as segment name, hyphen and field number, up in FieldDataTypes;
        /// any key not in the table gives null. The tree builders use it only as a gate: when it is
        /// non-null they show the version-resolved type from Hl7FieldNames.ResolveTypePair, not
        /// this table's value.
        /// </summary>
        public static string? GetDataTypeForField(string fieldKey)
        {
            return FieldDataTypes.TryGetValue(fieldKey, out var contentType) ? contentType : null;
        }

        /// <summary>
        /// Builds one child node per segment line under a root node, in message order. Two passes
        /// run over the lines: the first counts each three-character segment name so the second can
        /// number only repeated segments. Line endings are normalized first because the separators,
        /// the version and the segment split are all read from the normalized text. showEmptyFields
        /// is passed to every field builder; when false, empty and delimiter-only fields and
        /// components get no node.
        /// </summary>
        public static ParsedNode ParseToTree(string rawMessage, bool showEmptyFields = false)
        {
            rawMessage = Hl7LineEndings.Normalize(rawMessage);

            // The root is a container only; every segment becomes its direct child.
            var root = new ParsedNode { Display = "[Message Root]", Segment = "", FieldIndex = 0 };
            // Separators are detected once from the whole message and reused for every segment;
            // only the MSH line may override the field separator below.
            var enc = Hl7EncodingCharacters.FromMessage(rawMessage);

            // RemoveEmptyEntries drops blank lines, so consecutive terminators never produce an
            // empty segment node.
            var allLines = rawMessage.Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries);

            // Detect whether MSH-9 (Message Type) starts with the tracked message type code
            var isStructuredMsh9 = DetectStructuredMsh9(allLines, enc);
            // The resolved version selects which type and label tables Hl7FieldNames uses for
            // fields, components and sub-components throughout the tree.
            var version = Hl7Reference.ResolveVersion(Hl7Msh.GetVersion(rawMessage));

            // Pre-scan: count total occurrences of each segment name in the message
            var segTotalCount = new Dictionary<string, int>();
            // Counts are keyed by the first three characters; a line of one or two characters is
            // counted under the empty key, so all such lines share one counter.
            foreach (var line in allLines)
            {
                var s = line.Length >= 3 ? line.Substring(0, 3) : "";
                segTotalCount[s] = segTotalCount.GetValueOrDefault(s, 0) + 1;
            }

            // Running count per name, starting at 1, so the n-th OBX seen gets #n.
            var segSeenCount = new Dictionary<string, int>();
            foreach (var line in allLines)
            {
                var seg = line.Length >= 3 ? line.Substring(0, 3) : "";
                var currentSegCount = segSeenCount.GetValueOrDefault(seg, 0) + 1;
                segSeenCount[seg] = currentSegCount;

                var segFullName = Hl7FieldNames.GetSegmentName(seg);

                // Include sequence number only when this segment type appears more than once
                string display;
                // With three OBX lines the labels are OBX #1, OBX #2 and OBX #3, each followed by
                // the segment name in parentheses when Hl7FieldNames knows one; a segment seen
                // once shows its code and name separated by a space, or its code alone when no
                // name is known.
                if (segTotalCount[seg] > 1)
                {
                    display = !string.IsNullOrEmpty(segFullName)
                        ? $"{seg} #{currentSegCount} ({segFullName})"
                        : $"{seg} #{currentSegCount}";
                }
                else
                {
                    display = string.IsNullOrEmpty(segFullName) ? seg : seg + " " + segFullName;
                }

                // FieldIndex 0 marks a segment-level node; field nodes start at 1.
                var segNode = new ParsedNode { Display = display, Segment = seg, FieldIndex = 0 };

                // Optimization for large segments (like OBX with Base64 PDF data)
                // Large segments > 100KB are added without full field parsing for performance
                if (line.Length > LargeSegmentThreshold)
                {
                    // ParseLargeSegment adds its own children; the continue skips the Split below,
                    // which would copy every field of the huge line into a new array.
                    ParseLargeSegment(segNode, line, seg, enc, showEmptyFields, version);
                    root.Children.Add(segNode);
                    continue;
                }

                // Field 1 (FS) special: the next character after "MSH" is the parsed value
                // MSH-2 (encoding characters) is also a special field - don't manually split by field separator
                var localFs = enc.FieldSeparator;
                // MSH-1 is the character right after MSH. It replaces the detected separator for
                // this line only when it is printable ASCII other than ^, ~ and &; otherwise the
                // separator from Hl7EncodingCharacters is kept.
                if (seg == "MSH" && line.Length > 3)
                {
                    var possibleFs = line[3];
                    if (possibleFs >= '!' && possibleFs <= '~' && possibleFs != '^' && possibleFs != '~' && possibleFs != '&')
                        localFs = possibleFs;
                }
                // For MSH, parts[0] is MSH and parts[1] is MSH-2, because the separator character
                // itself is MSH-1; every later MSH index is shifted down by one.
                var parts = line.Split(localFs);

                // OBX-2 (value type) is passed on for OBX-5
                string? obxValueType = null;
                // OBX-2 is read from the same split; CreateFieldValueNode uses it instead of the
                // static table to type and label the components of OBX-5. A missing OBX-2 leaves
                // it null.
                if (seg == "OBX" && parts.Length > 2)
                    obxValueType = parts[2];

                if (seg == "MSH")
                {
                    // MSH-1 has no text between separators, so it is added by hand with the
                    // separator character as its value, and is shown even when showEmptyFields is
                    // false.
                    segNode.Children.Add(new ParsedNode
                    {
                        Display = "    MSH-1 (" + Hl7FieldNames.GetFieldName("MSH", 1) + "): ",
                        Segment = "MSH",
                        FieldIndex = 1,
                        Value = localFs.ToString()
                    });

                    // Maps MSH-i to parts[i - 1]: for MSH|^~\&|APP, parts has length 3, so i runs
                    // 2 and 3 and reads MSH-2 from parts[1] and MSH-3 from parts[2].
                    for (var i = 2; i <= parts.Length; i++)
                    {
                        var arrIdx = i - 1; // Array index for MSH offset
                        if (arrIdx >= parts.Length)
                            break;

                        foreach (var fieldNode in CreateFieldNodes("MSH", i, parts[arrIdx], enc, version, isStructuredMsh9,
                        obxValueType: null,
                        showEmptyFields: showEmptyFields))
                        {
                            segNode.Children.Add(fieldNode);
                        }
                    }
                }
                else
                {
                    // Non-MSH segments start at parts[1] because parts[0] is the segment name, so
                    // SEG-n is parts[n]; a trailing separator yields an empty last part that is
                    // skipped unless showEmptyFields is set.
                    for (var fieldIndex = 1; fieldIndex < parts.Length; fieldIndex++)
                    {
                        foreach (var fieldNode in CreateFieldNodes(seg, fieldIndex, parts[fieldIndex], enc, version, isStructuredMsh9,
                        obxValueType: obxValueType,
                        showEmptyFields: showEmptyFields))
                        {
                            segNode.Children.Add(fieldNode);
                        }
                    }
                }

                root.Children.Add(segNode);
            }

            return root;
        }

        /// <summary>
        /// Efficiently parses a large segment (e.g., OBX with Base64 PDF data) without full field parsing.
        /// Large fields get placeholder nodes; OBX-5 is checked for embedded PDF or RTF content.
        /// </summary>
        private static void ParseLargeSegment(
            ParsedNode segNode,
            string line,
            string segName,
            Hl7EncodingCharacters enc,
            bool showEmptyFields,
            string hl7Version)
        {
            // The separator detected for the whole message is used, because fields are found by
            // IndexOf on the line rather than by splitting it.
            var fs = enc.FieldSeparator;

            // For large segments, we manually scan for field positions to avoid
            // allocating a huge array of all field values upfront
            var fieldStart = segName.Length + 1; // Skip segment name and first field separator

            // Each pass finds the next separator from fieldStart, and a missing one means the
            // field runs to the end of the line. Scanning stops after field 5 or at the end of the
            // line, whichever comes first. For a line starting OBX|1|, field 1 starts at index 4,
            // right after the first separator.
            for (var fieldIndex = 1; fieldStart < line.Length && fieldIndex <= MaxFieldsToScan; fieldIndex++)
            {
                var fieldEnd = line.IndexOf(fs, fieldStart);
                if (fieldEnd == -1) fieldEnd = line.Length;

                // Two adjacent separators give length 0, which takes the normal branch and yields
                // an empty string.
                var fieldValueLength = fieldEnd - fieldStart;

                // Get field metadata
                var segFieldName = Hl7FieldNames.GetFieldName(segName, fieldIndex);
                // Same type logic as CreateFieldNodes: the resolved type is always stored on the
                // node, but the [type] tag is shown only when FieldDataTypes lists the field.
                var resolvedFieldDataType = Hl7FieldNames.ResolveTypePair(segName, fieldIndex, hl7Version).Item1;
                var resolvedDataType = GetDataTypeForField($"{segName}-{fieldIndex}") != null ? resolvedFieldDataType : null;
                var dataTypeTag = string.IsNullOrEmpty(resolvedDataType) ? "" : $" [{resolvedDataType}]";
                // Unlike CreateFieldNodes, the field name is always put in parentheses here, even
                // when Hl7FieldNames returns only the key.
                var display = $"    {segName}-{fieldIndex} ({segFieldName}){dataTypeTag}: ";

                // For large fields, create placeholder node without reading entire value
                // The full value is still in the segment text (displayed in MESSAGE VIEW)
                if (fieldValueLength < LargeFieldThreshold)
                {
                    // Normal field - read the value
                    var value = line.Substring(fieldStart, fieldValueLength);

                    // For normal-sized fields, show even if empty (if showEmptyFields is true)
                    if (!string.IsNullOrEmpty(value) || showEmptyFields)
                    {
                        // This path does not treat delimiter-only values as empty and does not
                        // split components, so a short field such as a^b appears as one value with
                        // no children.
                        segNode.Children.Add(new()
                        {
                            Display = display,
                            Segment = segName,
                            FieldIndex = fieldIndex,
                            Value = value,
                            DataType = resolvedFieldDataType
                        });
                    }
                }
                else
                {
                    // Large field - create placeholder without reading entire value
                    // Use 1024 as divisor (binary KB)
                    var fieldLengthKB = fieldValueLength / KilobyteDivisor;
                    var fieldLengthMB = fieldValueLength / MegabyteDivisor;

                    string fieldInfo;
                    // The MB form is used from 1,048,576 characters upward and the KB form below
                    // that, both with two decimals.
                    if (fieldLengthMB < 1.0)
                    {
                        fieldInfo = $"{fieldLengthKB:F2} KB";
                    }
                    else
                    {
                        fieldInfo = $"{fieldLengthMB:F2} MB";
                    }

                    // Check for content type (PDF or RTF) for OBX-5 segments
                    var embeddedContentType = EmbeddedContentType.None;
                    string? embeddedContentSubtype = null;
                    // Only OBX-5 is probed, through DetectContentTypeFromLargeField, which reads
                    // the line in place. The placeholder value never holds the data; the
                    // extraction methods below read it from the raw message instead.
                    if (segName == "OBX" && fieldIndex == 5)
                    {
                        var (contentType, subtype) = DetectContentTypeFromLargeField(line, fieldStart, fieldValueLength, enc.ComponentSeparator);
                        embeddedContentType = contentType;
                        embeddedContentSubtype = subtype;
                    }

                    // The node keeps the real segment and field index, so it still identifies
                    // which field the placeholder stands for.
                    segNode.Children.Add(new ParsedNode
                    {
                        Display = display,
                        Segment = segName,
                        FieldIndex = fieldIndex,
                        Value = $"(large field {fieldInfo})",
                        DataType = resolvedFieldDataType,
                        EmbeddedContentType = embeddedContentType,
                        EmbeddedContentSubtype = embeddedContentSubtype,
                        Base64PdfData = null // Will be extracted on demand if needed
                    });
                }

                // Move to next field
                fieldStart = fieldEnd + 1;
            }

            // Add a note if there are more fields beyond what we scanned
            if (fieldStart < line.Length)
            {
                // Count remaining fields
                var remainingFields = 1;
                // The unscanned tail holds one more field than it has field separators.
                for (var i = fieldStart; i < line.Length; i++)
                {
                    if (line[i] == fs) remainingFields++;
                }

                if (remainingFields > 0)
                {
                    segNode.Children.Add(new ParsedNode
                    {
                        Display = "    ... (and " + Pluralizer.FormatWithCount(remainingFields, "more field", null) + ")",
                        Segment = segName,
                        FieldIndex = 0,
                        Value = null
                    });
                }
            }
        }

        /// <summary>
        /// Checks whether the 5th component of a field inside a segment line looks like base64 data.
        /// </summary>
        private static bool IsBase64PdfInLargeField(string segLine, int fieldStart, int fieldLength, char componentSeparator)
        {
            // Walks the field up to the fourth component separator, so validDataStart ends on the
            // first character of component 5; stopping at four keeps the scan from walking through
            // the base64 body. With fewer than four separators there is no component 5 and the
            // result is false.
            var sepCount = 0;
            var validDataStart = fieldStart;
            var fieldEnd = fieldStart + fieldLength;

            for (var i = fieldStart; i < fieldEnd && sepCount < 4; i++)
            {
                if (segLine[i] != componentSeparator) continue;
                sepCount++;
                validDataStart = i + 1;
            }

            // Data is measured to the end of the field, not to a fifth separator, and only its
            // first 100 characters are sampled. A field a^b^c^d^ followed by 60 base64 characters
            // passes; the same field with 40 does not.
            if (sepCount == 4 && validDataStart < fieldEnd)
            {
                var dataLength = fieldEnd - validDataStart;
                return dataLength > MinBase64CheckLength && IsLikelyBase64Pdf(segLine, validDataStart, Math.Min(dataLength, Base64SampleLength));
            }

            return false;
        }

        /// <summary>
        /// Extracts base64 data from a field in the raw message.
        /// Handles fields containing base64 PDF data.
        /// </summary>
        public static string? ExtractBase64FromRawMessage(string rawMessage)
        {
            // Normalizes and splits like ParseToTree so the separators come from the same
            // detection. Returns the component-5 text of the first OBX-5 longer than 1,000
            // characters that samples as base64, or null when none does.
            rawMessage = Hl7LineEndings.Normalize(rawMessage);
            var enc = Hl7EncodingCharacters.FromMessage(rawMessage);
            var lines = rawMessage.Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                // Only check OBX segments
                if (!line.StartsWith($"OBX{enc.FieldSeparator}")) continue;

                var fs = enc.FieldSeparator;
                var fieldStart = 0;
                var fieldIndex = 0;
                // Counts field separators: after the fifth, fieldStart points at OBX-5, and at the
                // sixth OBX-5 is complete. In OBX|1|ED|x||DATA|F the fifth separator is the one
                // just before DATA.
                for (var i = 0; i < line.Length; i++)
                {
                    if (line[i] != fs) continue;
                    fieldIndex++;
                    if (fieldIndex == 5)
                    {
                        fieldStart = i + 1;
                        continue;
                    }
                    if (fieldIndex != 6) continue; // field 5 value is between the 5th and 6th field separators
                    var fieldLength = i - fieldStart;
                    // A short or non-matching OBX-5 ends this line's scan with fieldIndex at 6, so
                    // the tail check below is skipped and the next OBX line is tried.
                    if (fieldLength <= MinLargeFieldThreshold)
                        break;

                    // Only component 5 comes back, not the whole field.
                    var base64Result = TryExtractBase64PdfFromField(line, fieldStart, fieldLength, enc.ComponentSeparator);
                    if (base64Result == null)
                        break;

                    return base64Result;
                }

                // Also handle OBX-5 as the last field (no trailing field separator)
                if (fieldIndex != 5 || fieldStart <= 0) continue;
                {
                    var fieldLength = line.Length - fieldStart;
                    if (fieldLength <= MinLargeFieldThreshold)
                        continue;

                    var base64Result = TryExtractBase64PdfFromField(line, fieldStart, fieldLength, enc.ComponentSeparator);
                    if (base64Result != null)
                        return base64Result;
                }
            }

            return null;
        }

        /// <summary>
        /// Attempts to extract base64 PDF data from a field.
        /// Returns normalized base64 string or null if not valid base64 PDF.
        /// </summary>
        private static string? TryExtractBase64PdfFromField(string segLine, int fieldStart, int fieldLength, char componentSeparator)
        {
            // Same four-separator walk as IsBase64PdfInLargeField, but the data ends at the next
            // component separator, so components after the fifth are left out: for
            // x^y^z^w^ABC^tail the result is ABC alone when it is long enough. The data must
            // exceed 50 characters and only its first 100 are sampled. The text is returned
            // exactly as it appears in the line.
            var sepCount = 0;
            var validDataStart = fieldStart;

            for (var i = fieldStart; i < fieldStart + fieldLength && sepCount < 4; i++)
            {
                if (segLine[i] != componentSeparator) continue;
                sepCount++;
                validDataStart = i + 1;
            }

            // If we found 4 component separators, the data starts after the 4th one
            if (sepCount == 4 && validDataStart < fieldStart + fieldLength)
            {
                // Look for the next component separator (or end of field) to find where base64 data ends
                var dataEnd = fieldStart + fieldLength;
                // Data ends at the next component separator or at the end of the field.
                for (var i = validDataStart; i < fieldStart + fieldLength; i++)
                {
                    if (segLine[i] != componentSeparator) continue;
                    dataEnd = i;
                    break;
                }

                var dataLength = dataEnd - validDataStart;
                // Check if this looks like base64 data
                if (dataLength > MinBase64CheckLength && IsLikelyBase64Pdf(segLine, validDataStart, dataLength))
                {
                    return segLine.Substring(validDataStart, dataLength);
                }
            }

            return null;
        }

        /// <summary>
        /// Creates the node(s) for a field; a repeating field gets one node per repetition.
        /// </summary>
        private static List<ParsedNode> CreateFieldNodes(
            string segName,
            int fieldIndex,
            string value,
            Hl7EncodingCharacters enc,
            string hl7Version,
            bool isStructuredMsh9 = false,
            string? obxValueType = null,
            bool showEmptyFields = false)
        {
            // Returns zero nodes, one node, or one node per kept repetition. A field that is null,
            // whitespace or delimiter-only (per IsStructurallyEmptyField) is dropped unless
            // showEmptyFields is set, in which case it goes on with its raw text.
            var nodes = new List<ParsedNode>();

            if (string.IsNullOrWhiteSpace(value) || IsStructurallyEmptyField(segName, fieldIndex, value, enc))
            {
                if (!showEmptyFields)
                    return nodes;
            }

            // Two copies are kept: originalValue feeds content detection and obxFieldValue is what
            // the tree shows. They differ only for OBX-5, where base64 components are shortened to
            // their first and last five characters.
            var originalValue = value;
            var obxFieldValue = value;

            // Redact base64 data in OBX-5 so it doesn't clutter the tree view
            if (segName == "OBX" && fieldIndex == 5)
            {
                // Redaction runs on the whole field before repetitions are split, so the
                // repetitions shown are those of the redacted text.
                obxFieldValue = RedactBase64(value, enc.ComponentSeparator);
            }

            // GetFieldName returning the key itself means no name is known, and the display then
            // drops the parenthesized name, giving SEG-3 instead of SEG-3 (Name). The [type] tag
            // is appended only when FieldDataTypes has the key.
            var fieldName = Hl7FieldNames.GetFieldName(segName, fieldIndex, null);
            var fieldKey = $"{segName}-{fieldIndex}";
            // ResolveTypePair gives both the type stored on nodes and the type key that the
            // component and sub-component label resolvers use.
            var (resolvedFieldDataType, fieldTypeKey) = Hl7FieldNames.ResolveTypePair(segName, fieldIndex, hl7Version);
            var shownDataType = GetDataTypeForField(fieldKey) != null ? resolvedFieldDataType : null;
            var dataTypeTag = string.IsNullOrEmpty(shownDataType) ? "" : $" [{shownDataType}]";
            var fieldDisplay = string.Equals(fieldName, fieldKey, StringComparison.Ordinal)
                ? fieldKey + dataTypeTag
                : $"{fieldKey} ({fieldName}){dataTypeTag}";

            // MSH-2 returns early with a single node and is never split on repetitions, because
            // its own characters include the repetition and component separators.
            var isEncodingField = (segName == "MSH" && fieldIndex == 2);

            if (isEncodingField)
            {
                // MSH-2 encoding characters field — decompose into named delimiter entries
                var node = CreateFieldValueNode(segName, fieldIndex, fieldDisplay, obxFieldValue, enc, hl7Version, fieldTypeKey,
                    0, null, null, resolvedFieldDataType, showEmptyFields);
                // The flag lets the tree show MSH-2 as a list of delimiters instead of as
                // components.
                node.IsEncodingCharacters = true;
                // Children are one per character, each labelled with the role from
                // EncodingCharRoles at that position and flagged IsEncodingInfo; a four-character
                // MSH-2 gives four children and a fifth character gets none.
                node.EncodingCharacters = ParseEncodingCharacters(obxFieldValue);
                // Populate children from EncodingCharacters so the treeview can expand them
                foreach (var ei in node.EncodingCharacters)
                {
                    node.Children.Add(new ParsedNode
                    {
                        Display = ei.Role,
                        Segment = segName,
                        FieldIndex = fieldIndex,
                        Value = ei.Symbol,
                        IsEncodingInfo = true
                    });
                }
                nodes.Add(node);
                return nodes;
            }

            // Only OBX-5 gets a dynamic type, taken from OBX-2 of the same segment; every other
            // field is typed from the static table.
            var resolvedMessageElementDataType = segName == "OBX" && fieldIndex == 5 ? obxValueType : null;
            // Both the redacted and the original text are split on the repetition separator; the r
            // < origRepetitions.Length guard below keeps the original lookup in range if the two
            // splits give different counts.
            var repetitions = obxFieldValue?.Split(enc.RepetitionSeparator) ?? Array.Empty<string>();
            var origRepetitions = originalValue?.Split(enc.RepetitionSeparator) ?? Array.Empty<string>();

            // No repetition separator, or an empty value, gives a single element built with
            // RepetitionIndex 0; repeated fields number their nodes from 1, so 0 means not
            // repeated.
            if (repetitions.Length <= 1)
            {
                // Single value: parse it directly
                var displayNode = CreateFieldValueNode(segName, fieldIndex, fieldDisplay, obxFieldValue ?? string.Empty,
                    enc, hl7Version, fieldTypeKey, 0, originalValue, resolvedMessageElementDataType, resolvedFieldDataType, showEmptyFields);
                nodes.Add(displayNode);
            }
            else
            {
                // Multiple values — wrap each in a labelled repetition node
                for (var r = 0; r < repetitions.Length; r++)
                {
                    // Each repetition is checked for emptiness on its own, so in A~~B only A and B
                    // get nodes when showEmptyFields is off, labelled (1) and (3) because the
                    // label uses the position, not a running count.
                    if ((string.IsNullOrWhiteSpace(repetitions[r]) || IsStructurallyEmptyField(segName, fieldIndex, repetitions[r], enc)) && !showEmptyFields) continue;

                    var reptDisplay = $"{fieldDisplay} ({r + 1})";

                    // Pass the original (unredacted) repetition value when available
                    var reptValue = r < origRepetitions.Length ? origRepetitions[r] : repetitions[r];

                    // The node's Value is the redacted repetition; the unredacted one only feeds
                    // content detection.
                    var reptNode = CreateFieldValueNode(segName, fieldIndex, reptDisplay, repetitions[r],
                        enc, hl7Version, fieldTypeKey, r + 1, reptValue, resolvedMessageElementDataType, resolvedFieldDataType, showEmptyFields);
                    nodes.Add(reptNode);
                }
            }

            return nodes;
        }

        /// <summary>
        /// Creates a node representing a field value, breaking it down into components and subcomponents if applicable.
        /// </summary>
        private static ParsedNode CreateFieldValueNode(
            string segName,
            int fieldIndex,
            string keyName,
            string value,
            Hl7EncodingCharacters enc,
            string hl7Version,
            string fieldTypeKey,
            int reptIndex = 0,
            string? originalValue = null,
            string? dynamicDataType = null,
            string? fieldDataType = null,
            bool showEmptyFields = false)
        {
            // Builds the field or repetition node and, when its text holds component or
            // sub-component separators, its children. value is the display text (redacted for
            // OBX-5) and drives the breakdown; originalValue is used only to detect embedded
            // content in OBX-5 and to decide whether the value counts as very large.
            // dynamicDataType, when given, overrides the static type for the component cap and
            // labels.
            var node = new ParsedNode
            {
                Display = keyName,
                Segment = segName,
                FieldIndex = fieldIndex,
                RepetitionIndex = reptIndex,
                Value = value,
                DataType = fieldDataType
            };

            // Set when OBX-5 is found to carry embedded data; it both stops the breakdown of very
            // large values and marks component 5.
            var isEncType = false;

            // For very large values (>50000 chars), skip expensive operations
            var isVeryLargeValue = (originalValue?.Length ?? 0) > VeryLargeValueThreshold;

            // If it's OBX-5, detect embedded content in the original (unredacted) value
            if (segName == "OBX" && fieldIndex == 5 && !string.IsNullOrEmpty(originalValue))
            {
                // Over 50,000 characters the value is scanned, not split, to find component 5. If
                // component 5 samples as base64, the type comes from components 2 and 3; a value
                // with no component separator that samples as base64 as a whole is marked Pdf with
                // no subtype.
                if (isVeryLargeValue)
                {
                    if (ValidateOBX5Structure(originalValue, 5, enc.ComponentSeparator))
                    {
                        var (contentType, subtype) = DetectContentTypeFromValue(originalValue, enc.ComponentSeparator);
                        // Metadata that names neither type still counts as Pdf here, because
                        // base64 in component 5 was already confirmed.
                        node.EmbeddedContentType = contentType != EmbeddedContentType.None ? contentType : EmbeddedContentType.Pdf;
                        node.EmbeddedContentSubtype = subtype;
                        isEncType = true;
                    }
                    else if (!originalValue.Contains(enc.ComponentSeparator) && IsLikelyBase64Pdf(originalValue))
                    {
                        node.EmbeddedContentType = EmbeddedContentType.Pdf;
                        isEncType = true;
                    }
                }
                else
                {
                    // Below the threshold the value is split: base64 in comps[4], which is
                    // component 5, takes the same path as above, and a one-component value is
                    // tested whole. A value with two to four components is never marked.
                    var comps = originalValue.Split(enc.ComponentSeparator);
                    if (comps.Length >= 5 && IsLikelyBase64Pdf(comps[4]))
                    {
                        // Detect content type from DataSubtype or TypeOfData
                        var (contentType, subtype) = DetectContentTypeFromValue(originalValue, enc.ComponentSeparator);
                        node.EmbeddedContentType = contentType != EmbeddedContentType.None ? contentType : EmbeddedContentType.Pdf;
                        node.EmbeddedContentSubtype = subtype;
                        isEncType = true;
                    }
                    else if (comps.Length == 1 && IsLikelyBase64Pdf(originalValue))
                    {
                        node.EmbeddedContentType = EmbeddedContentType.Pdf;
                        isEncType = true;
                    }
                }
            }

            // MSH-2 holds the encoding characters themselves - no component parsing
            var isEncodingField = segName == "MSH" && fieldIndex == 2;

            // Very large embedded content is not broken down any further
            if (isVeryLargeValue && isEncType)
            {
                // When CreateFieldNodes is the caller, Value here is the redacted OBX-5 text, so
                // the payload is never split into child nodes.
                return node;
            }

            // Break down components if present AND NOT MSH-2
            if (!isEncodingField && !string.IsNullOrEmpty(value) && value!.Contains(enc.ComponentSeparator))
            {
                // Components are numbered from 1 in labels: A^B^C under SEG-n gives SEG-n.1,
                // SEG-n.2 and SEG-n.3.
                var comps = value.Split(enc.ComponentSeparator);
                var fieldKey = $"{segName}-{fieldIndex}";

                // OBX-2 wins over the static table both for the type behind the component cap and
                // for the key passed to the label resolvers; with no static type, labels come only
                // from ResolveComponentLabel with the field's type key.
                var parentDataType = dynamicDataType ?? FieldDataTypes.GetValueOrDefault(fieldKey);
                var lookupTypeKey = dynamicDataType ?? fieldTypeKey;
                // Only the first maxComponents components get nodes; with no known type or no
                // stored count the cap is 25. A value split into 30 pieces under a type capped at
                // 3 yields three component nodes.
                var maxComponents = parentDataType != null ? Hl7FieldNames.GetMaxComponentCount(parentDataType).GetValueOrDefault(DefaultComponentsFallback) : DefaultComponentsFallback;
                for (var i = 0; i < Math.Min(comps.Length, maxComponents); i++)
                {
                    // Blank components are skipped but keep their index, so A^^C gives .1 and .3
                    // when showEmptyFields is off.
                    if (string.IsNullOrWhiteSpace(comps[i]) && !showEmptyFields) continue;

                    var compIndex = i + 1;
                    // The version-aware label comes first, then the type's generic component name;
                    // if both are null the label is the bare position.
                    var compName = Hl7FieldNames.ResolveComponentLabel(lookupTypeKey, compIndex, hl7Version)
                                ?? (parentDataType != null ? Hl7FieldNames.GetComponentName(parentDataType, compIndex) : null);
                    var compDisplay = compName != null
                        ? $"{segName}-{fieldIndex}.{compIndex} ({compName})"
                        : $"{segName}-{fieldIndex}.{compIndex}";

                    var compNode = new ParsedNode
                    {
                        Display = compDisplay,
                        Segment = segName,
                        FieldIndex = fieldIndex,
                        ComponentIndex = compIndex,
                        RepetitionIndex = reptIndex,
                        Value = comps[i]
                    };

                    // Carry forward embedded content flags to the component node
                    if (isEncType && compIndex == 5)
                    {
                        compNode.EmbeddedContentType = node.EmbeddedContentType;
                        compNode.EmbeddedContentSubtype = node.EmbeddedContentSubtype;
                        // Don't copy Base64PdfData - we'll re-extract from rawMessage on demand
                    }

                    // Break down sub-components if present
                    if (comps[i].Contains(enc.SubComponentSeparator))
                    {
                        // Sub-components split the component text on its own: A&B&C in component 2
                        // of SEG-n gives SEG-n.2.1 through SEG-n.2.3 under the component node.
                        var subComps = comps[i].Split(enc.SubComponentSeparator);
                        for (var j = 0; j < subComps.Length; j++)
                        {
                            if (string.IsNullOrWhiteSpace(subComps[j]) && !showEmptyFields) continue;

                            var subCompIndex = j + 1;
                            // Sub-component labels follow the same order: version-aware resolver,
                            // then the type's generic name, then the bare position.
                            var subCompName = Hl7FieldNames.ResolveSubComponentLabel(lookupTypeKey, compIndex, subCompIndex, hl7Version)
                                        ?? (parentDataType != null ? Hl7FieldNames.GetSubComponentName(parentDataType, compIndex, subCompIndex) : null);
                            var subCompDisplay = subCompName != null
                                ? $"{segName}-{fieldIndex}.{compIndex}.{subCompIndex} ({subCompName})"
                                : $"{segName}-{fieldIndex}.{compIndex}.{subCompIndex}";

                            compNode.Children.Add(new()
                            {
                                Display = subCompDisplay,
                                Segment = segName,
                                FieldIndex = fieldIndex,
                                ComponentIndex = compIndex,
                                SubComponentIndex = subCompIndex,
                                RepetitionIndex = reptIndex,
                                Value = subComps[j]
                            });
                        }
                        
                        // If sub-components were added, the parent's raw text is redundant
                        if (compNode.Children.Count > 0)
                        {
                            compNode.Value = null;
                        }
                    }

                    node.Children.Add(compNode);
                }
                
                // If components were added, we clear the parent's value to avoid redundancy
                if (node.Children.Count > 0)
                {
                    node.Value = null;
                }
            }
            // Just sub-components (no component separator) — skip for MSH-2
            else if (!isEncodingField && !string.IsNullOrEmpty(value) && value!.Contains(enc.SubComponentSeparator))
            {
                // A value with sub-component separators but no component separator is treated as
                // component 1, so A&B under SEG-n gives SEG-n.1.1 and SEG-n.1.2 directly under the
                // field node, with ComponentIndex 1 and no component node between.
                var fieldKey = $"{segName}-{fieldIndex}";
                var parentDataType = dynamicDataType ?? FieldDataTypes.GetValueOrDefault(fieldKey);
                var lookupTypeKey = dynamicDataType ?? fieldTypeKey;
                var subComps = value.Split(enc.SubComponentSeparator);
                for (var j = 0; j < subComps.Length; j++)
                {
                    if (string.IsNullOrWhiteSpace(subComps[j]) && !showEmptyFields) continue;

                    var subCompIndex = j + 1;
                    var subCompName = Hl7FieldNames.ResolveSubComponentLabel(lookupTypeKey, 1, subCompIndex, hl7Version)
                                ?? (parentDataType != null ? Hl7FieldNames.GetSubComponentName(parentDataType, 1, subCompIndex) : null);
                    var subCompDisplay = subCompName != null
                        ? $"{segName}-{fieldIndex}.1.{subCompIndex} ({subCompName})"
                        : $"{segName}-{fieldIndex}.1.{subCompIndex}";

                    node.Children.Add(new()
                    {
                        Display = subCompDisplay,
                        Segment = segName,
                        FieldIndex = fieldIndex,
                        ComponentIndex = 1,
                        SubComponentIndex = subCompIndex,
                        RepetitionIndex = reptIndex,
                        Value = subComps[j]
                    });
                }
                
                // Same rule as for components: once children exist, Value is nulled so the text
                // isn't shown twice.
                if (node.Children.Count > 0)
                {
                    node.Value = null;
                }
            }

            return node;
        }

        /// <summary>
        /// Extracts a specific field value from a raw HL7 message without display decorations.
        /// Uses the detected separators from the message.
        /// </summary>
        public static string? ExtractFieldValue(string rawMessage, string segment, int fieldIndex, int componentIndex = 0, int subComponentIndex = 0)
        {
            // Field indexes start at 1; 0 or a negative index returns null at once.
            if (fieldIndex <= 0) return null;

            // Separators are derived from the same lines that are searched.
            var lines = Hl7LineEndings.Normalize(rawMessage).Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries);
            var enc = Hl7EncodingCharacters.FromLines(lines);
            // Only the first matching line is read; later occurrences of the segment are ignored.
            // For MSH any line beginning with MSH matches, whatever character follows, since MSH-1
            // may differ from the detected separator.
            var segStr = lines.FirstOrDefault(l => l.StartsWith(segment + enc.FieldSeparator, StringComparison.Ordinal) ||
                                                  (segment == "MSH" && l.StartsWith("MSH", StringComparison.Ordinal)));

            // A missing segment gives null, the same as a missing field.
            if (segStr == null) return null;

            // Note: MSH may have a custom field separator (MSH-1), so we check the character at index 3
            var fs = enc.FieldSeparator;
            // For MSH the split uses the line's own fourth character, whether or not it is a
            // plausible separator.
            if (segment == "MSH" && segStr.Length > 3)
            {
                fs = segStr[3];
            }

            var fields = segStr.Split(fs);

            if (segment == "MSH")
            {
                // MSH-1 is the separator itself and MSH-n is fields[n - 1]: in MSH|^~\&|APP, MSH-2
                // is ^~\& and MSH-3 is APP. A field past the end of the line returns null.
                if (fieldIndex == 1) return fs.ToString();
                var shiftedIdx = fieldIndex - 1;
                var attrVal = fields.Length > shiftedIdx ? fields[shiftedIdx] : null;
                return GetSubValue(attrVal, componentIndex, subComponentIndex, enc.ComponentSeparator, enc.SubComponentSeparator);
            }

            // Repetitions are not split here: with no component index the whole A~B is returned,
            // and component 1 of A^x~B^y is A. ExtractAllFieldValues returns each repetition
            // separately.
            var val = fields.Length > fieldIndex ? fields[fieldIndex] : null;
            return GetSubValue(val, componentIndex, subComponentIndex, enc.ComponentSeparator, enc.SubComponentSeparator);
        }

        /// <summary>
        /// Extracts all occurrences of a specific field value from a raw HL7 message.
        /// Collects all lines that match the segment name.
        /// </summary>
        /// <returns>
        /// A list of strings, where each string is the extracted value from a matching segment occurrence.
        /// Can be empty if no segments match.
        /// </returns>
        public static List<string?> ExtractAllFieldValues(string rawMessage, string segment, int fieldIndex, int componentIndex = 0, int subComponentIndex = 0)
        {
            if (fieldIndex <= 0) return new List<string?>();

            var lines = Hl7LineEndings.Normalize(rawMessage).Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries);

            // MSH is special: it defines its own field separator at index 3,
            // so line.Split(enc.FieldSeparator) cannot be used.
            // Only one MSH segment exists per message, so fall back to the single-value variant.
            if (segment == "MSH")
            {
                // MSH goes through ExtractFieldValue on the whole raw message, so the result
                // always has exactly one element, which is null when MSH or the field is missing.
                var mshSingle = ExtractFieldValue(rawMessage, segment, fieldIndex, componentIndex, subComponentIndex);
                return new List<string?>(1) { mshSingle };
            }

            // Other segments go through the line-array overload, which reads every occurrence.
            return ExtractAllFieldValues(lines, segment, fieldIndex, componentIndex, subComponentIndex);
        }

        /// <summary>
        /// Extracts all occurrences of a specific field value from pre-split message lines.
        /// Use this overload when evaluating dozens/hundreds of rules against the same
        /// message — the caller splits once and every call after reuses the same array.
        /// </summary>
        public static List<string?> ExtractAllFieldValues(string[] lines, string segment, int fieldIndex, int componentIndex = 0, int subComponentIndex = 0)
        {
            // Same contract as the string overload; splitting once and passing the array avoids
            // normalizing and splitting again for each rule.
            if (fieldIndex <= 0) return new List<string?>();

            // MSH is special: it defines its own field separator at index 3,
            // so line.Split(enc.FieldSeparator) cannot be used.
            // Only one MSH segment exists per message, so fall back to the single-value variant.
            if (segment == "MSH")
            {
                // The MSH line alone is passed as the raw message, so ExtractFieldValue normalizes
                // and splits just that line and derives separators from it. No MSH line gives an
                // empty list rather than a one-element list holding null, which is where this
                // overload differs from the string one.
                var mshLine = Array.Find(lines, l => l.StartsWith("MSH", StringComparison.Ordinal));
                if (mshLine == null) return new List<string?>();
                var mshSingle = ExtractFieldValue(mshLine, "MSH", fieldIndex, componentIndex, subComponentIndex);
                return new List<string?>(1) { mshSingle };
            }

            // Separators are read once for the whole array; a match needs the segment name
            // followed by the field separator, so OBX does not match a line starting OBXZ.
            var enc = Hl7EncodingCharacters.FromLines(lines);
            var lineStart = segment + enc.FieldSeparator;

            var results = new List<string?>();
            foreach (var line in lines)
            {
                if (!line.StartsWith(lineStart, StringComparison.Ordinal))
                    continue;

                // Result shape per matching line: a missing field adds one null, an empty field
                // adds one empty string, and A~B~C adds three entries, so entries line up with
                // segment occurrences only while each has a single repetition.
                var fields = line.Split(enc.FieldSeparator);
                if (fields.Length <= fieldIndex)
                {
                    // Segment exists but field doesn't; count it as a match with empty value
                    results.Add(null);
                    continue;
                }

                // Handle HL7 repetition separator (~) in field values
                var reps = fields[fieldIndex].Split(enc.RepetitionSeparator);
                foreach (var rep in reps)
                {
                    // The component and sub-component are taken within each repetition: component
                    // 2 of A^1~B^2 yields 1 and then 2.
                    results.Add(GetSubValue(rep, componentIndex, subComponentIndex,
                        enc.ComponentSeparator, enc.SubComponentSeparator));
                }
            }

            return results;
        }
        /// <summary>
        /// Extracts all occurrences of a specific field value from a raw HL7 message,
        /// but only for segments where a condition field (condFieldIndex/condComponentIndex/condSubComponentIndex)
        /// matches the specified condValue. This enables compound rules like
        /// "Extract OBR-26 where OBR-4 contains Drug Test".
        /// </summary>
        public static List<string?> ExtractAllFieldValuesWhere(
            string rawMessage, string segment, int fieldIndex, int componentIndex, int subComponentIndex,
            int condFieldIndex, int condComponentIndex, int condSubComponentIndex, string condValue)
        {
            if (fieldIndex <= 0 || condFieldIndex <= 0) return new List<string?>();

            // Splits once and defers to the array overload; the condition is checked per segment
            // occurrence, never across segments.
            var lines = Hl7LineEndings.Normalize(rawMessage).Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries);
            return ExtractAllFieldValuesWhere(lines, segment, fieldIndex, componentIndex, subComponentIndex,
                condFieldIndex, condComponentIndex, condSubComponentIndex, condValue);
        }

        /// <summary>
        /// Conditional extraction over pre-split message lines.
        /// </summary>
        public static List<string?> ExtractAllFieldValuesWhere(
            string[] lines, string segment, int fieldIndex, int componentIndex, int subComponentIndex,
            int condFieldIndex, int condComponentIndex, int condSubComponentIndex, string condValue)
        {
            if (fieldIndex <= 0 || condFieldIndex <= 0) return new List<string?>();

            // Separators from the lines are also used for the condition comparison in both
            // branches below.
            var enc = Hl7EncodingCharacters.FromLines(lines);

            // MSH handling
            if (segment == "MSH")
            {
                // MSH is treated as a single occurrence: condition and target are both read with
                // ExtractFieldValue on the MSH line, without splitting repetitions. A failed
                // condition or a missing MSH gives an empty list.
                var mshSegment = lines.FirstOrDefault(l => l.StartsWith("MSH", StringComparison.Ordinal));
                if (mshSegment == null) return new List<string?>();

                var condVal = ExtractFieldValue(mshSegment, "MSH", condFieldIndex, condComponentIndex, condSubComponentIndex);
                if (!FieldValueEquals(condVal, condValue, enc)) return new List<string?>();

                var extractedVal = ExtractFieldValue(mshSegment, "MSH", fieldIndex, componentIndex, subComponentIndex);
                return new List<string?>(1) { extractedVal };
            }

            var lineStart = segment + enc.FieldSeparator;
            var results = new List<string?>();

            foreach (var line in lines)
            {
                if (!line.StartsWith(lineStart, StringComparison.Ordinal))
                    continue;

                // The same split array serves the condition and the target, so each line is split
                // once.
                var fields = line.Split(enc.FieldSeparator);

                // Evaluate condition field first
                if (!EvaluateConditionField(fields, condFieldIndex, condComponentIndex, condSubComponentIndex, condValue, enc))
                    continue;

                // Condition matched: extract using the standard per-field logic (no recursive rescan)
                if (fields.Length <= fieldIndex)
                {
                    results.Add(null);
                    continue;
                }

                // Same result shape as ExtractAllFieldValues: null for a missing field and one
                // entry per repetition otherwise. Lines whose condition field differs contribute
                // nothing at all, not even a null.
                var reps = fields[fieldIndex].Split(enc.RepetitionSeparator);
                foreach (var rep in reps)
                {
                    results.Add(GetSubValue(rep, componentIndex, subComponentIndex,
                        enc.ComponentSeparator, enc.SubComponentSeparator));
                }
            }

            return results;
        }

        /// <summary>
        /// Evaluates whether a field value (with optional component/sub-component) matches expected condition.
        /// Any repetition of the field may match.
        /// </summary>
        private static bool EvaluateConditionField(
            string[] fields, int condFieldIndex, int condComponentIndex,
            int condSubComponentIndex, string condValue, Hl7EncodingCharacters enc)
        {
            // A segment too short to hold the condition field is compared as null, so it matches
            // only when condValue is the literal (empty), blank or delimiter-only.
            if (fields.Length <= condFieldIndex)
                return FieldValueEquals(null, condValue, enc);

            // Each repetition is reduced to the requested component or sub-component and compared
            // on its own, and the first match returns true: with condition value B, the field A~B
            // matches.
            var reps = fields[condFieldIndex].Split(enc.RepetitionSeparator);
            foreach (var rep in reps)
            {
                var extractedVal = GetSubValue(rep, condComponentIndex, condSubComponentIndex, 
                    enc.ComponentSeparator, enc.SubComponentSeparator);
                if (FieldValueEquals(extractedVal, condValue, enc))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps each character of the MSH-2 value to its encoding character role.
        /// </summary>
        private static IReadOnlyList<EncodingCharacterInfo> ParseEncodingCharacters(string? msh2Value)
        {
            // Position i of MSH-2 gets role EncodingCharRoles[i]; characters past the last role
            // are dropped, a shorter value yields fewer entries, and null gives an empty list.
            var result = new List<EncodingCharacterInfo>(EncodingCharRoles.Length);
            if (msh2Value != null)
            {
                for (var i = 0; i < msh2Value.Length && i < EncodingCharRoles.Length; i++)
                    result.Add(new EncodingCharacterInfo(msh2Value[i].ToString(), EncodingCharRoles[i]));
            }
            return result;
        }

        /// <summary>
        /// Returns true if the given character is a plausible HL7 field separator.
        /// HL7 v2.x MSH requires a non-alphanumeric, non-whitespace, printable character.
        /// </summary>
        public static bool IsPlausibleFieldSeparator(char c)
        {
            // Accepts printable ASCII from ! to ~ minus ^, ~, & and letters and digits: | passes,
            // while a space or A fails.
            return (c >= '!' && c <= '~' && c != '^' && c != '~' && c != '&' && !char.IsLetterOrDigit(c));
        }

        /// <summary>
        /// Verifies that the HL7 message start pattern (MSH + field separator + encoding chars)
        /// exists at the specified position in the text. Does NOT require a preceding delimiter.
        /// This catches concatenated messages where one ends and another begins directly.
        /// </summary>
        public static bool IsMessageStartAt(ReadOnlySpan<char> text, int index)
        {
            // Needs four characters from index (M, S, H and a separator); a shorter tail or a
            // negative index returns false before anything is read.
            if (index < 0 || index + 4 > text.Length)
                return false;

            // Must be "MSH" (case-sensitive per HL7)
            if (text[index] != 'M' || text[index + 1] != 'S' || text[index + 2] != 'H')
                return false;

            // The fourth character must pass IsPlausibleFieldSeparator; the MSH text itself is
            // case-sensitive, so msh| is not a start.
            var fieldSep = text[index + 3];
            if (!IsPlausibleFieldSeparator(fieldSep))
                return false;

            // Verify encoding characters: at least 2 non-separator chars terminated by field separator
            var maxSearch = Math.Min(text.Length, index + 4 + MaxFieldScanLengthForEncodingChars);
            // Scans at most eight characters after the separator, and the separator must reappear
            // with at least two characters before it. In MSH|^~\&| the second | sits at offset 8,
            // which is at least 4 + 2, so it is a start; MSH|^| fails because its second | is at
            // offset 5. A letter, digit, space or control character first, or no separator within
            // eight characters, means no start.
            for (int i = index + 4; i < maxSearch; i++)
            {
                char c = text[i];
                if (c == fieldSep)
                    return i >= index + 4 + MinEncodingCharCount;
                if (c < '!' || c > '~' || char.IsLetterOrDigit(c))
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Legacy overload — treats the full line as a complete message.
        /// </summary>
        public static bool IsMessageStartLine([NotNullWhen(true)] string? line)
        {
            // Checks only position 0; null gives false, which is why the attribute tells callers
            // the line is non-null when the result is true.
            return line != null && IsMessageStartAt(line.AsSpan(), 0);
        }

        /// <summary>
        /// Finds the first index in <paramref name="text"/> where a valid HL7 message start
        /// pattern ("MSH" + field separator + encoding chars) begins. Used by smart chunking
        /// to detect concatenated messages that lack a standard CR/VT delimiter between them.
        /// </summary>
        /// <param name="text">The text to search.</param>
        /// <param name="startIndex">Index at which to begin searching.</param>
        /// <returns>Index of the message start, or -1 if not found.</returns>
        public static int IndexOfMessageStart(string? text, int startIndex = 0)
        {
            // Null or empty text returns -1.
            if (string.IsNullOrEmpty(text))
                return -1;

            var span = text.AsSpan();
            // Last index that leaves room for MSH plus the separator; text shorter than four
            // characters gives a negative bound so the loop never runs. A negative startIndex is
            // treated as 0.
            var searchEnd = span.Length - 4; // need at least 4 chars for MSH + separator
            for (int i = Math.Max(0, startIndex); i <= searchEnd; i++)
            {
                // The cheap M test filters most positions before the full check. An MSH inside a
                // field value is also found when a valid separator and encoding characters follow
                // it.
                if (span[i] == 'M' && IsMessageStartAt(span, i))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns true if <paramref name="text"/> contains a concatenated HL7 message
        /// start pattern. Used by smart chunking to avoid re-processing already-finalized text.
        /// </summary>
        public static bool ContainsMessageStart([NotNullWhen(true)] string? text)
        {
            // Null, empty, and text without a valid start all give false.
            return IndexOfMessageStart(text) >= 0;
        }

        /// <summary>
        /// Returns true if a field value contains HL7 delimiters but no actual (non-whitespace) content.
        /// Examples: "^^", "^", "~", " ^ ", "& & &".
        /// </summary>
        public static bool IsStructurallyEmpty(ReadOnlySpan<char> value, Hl7EncodingCharacters enc)
        {
            // Only component, repetition and sub-component separators count as delimiters; the
            // field separator and any other character do not. An empty or all-whitespace span
            // returns false because no delimiter was seen; ^^ and " ~ " return true, while ^a
            // returns false.
            var hasDelimiter = false;
            foreach (var c in value)
            {
                if (c == enc.ComponentSeparator || c == enc.RepetitionSeparator || c == enc.SubComponentSeparator)
                    hasDelimiter = true;
                else if (!char.IsWhiteSpace(c))
                    return false;
            }
            return hasDelimiter;
        }

        /// <summary>
        /// MSH-2 is made of delimiter characters, so it is never treated as empty; null also
        /// returns false, leaving null checks to callers such as CreateFieldNodes.
        /// </summary>
        public static bool IsStructurallyEmptyField(string segment, int fieldIndex, string? value, Hl7EncodingCharacters enc)
            => value != null && !(segment == "MSH" && fieldIndex == 2) && IsStructurallyEmpty(value.AsSpan(), enc);

        /// <summary>
        /// Both sides are reduced to a canonical form before an ordinal case-insensitive compare:
        /// the literal filter (empty), blank text and delimiter-only text all become the empty
        /// string, and other text is trimmed. So extracted ^^ equals the filter (empty), and
        /// extracted " abc " equals ABC. Matching is equality only, never substring.
        /// </summary>
        public static bool FieldValueEquals(string? extracted, string filterValue, Hl7EncodingCharacters enc)
        {
            var expected = filterValue == "(empty)" ? "" : filterValue.Trim();
            if (expected.Length > 0 && IsStructurallyEmpty(expected.AsSpan(), enc))
                expected = "";
            return string.Equals(string.IsNullOrWhiteSpace(extracted) || IsStructurallyEmpty(extracted.AsSpan(), enc) ? "" : extracted.Trim(),
                expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extracts specific components or subcomponents from a field value without visual decorations.
        /// </summary>
        private static string? GetSubValue(string? field, int compIdx, int subCompIdx, char compSep, char subSep)
        {
            // Indexes start at 1 and 0 means take the whole level. For A^B&C^D with component 2
            // and sub-component 2: components A, B&C, D; pick B&C; sub-components B, C; return C.
            // Component 4 of the same value returns null, and a sub-component index with component
            // 0 splits the whole field on the sub-component separator.
            if (field == null) return null;

            var val = field;
            if (compIdx > 0)
            {
                var comps = field.Split(compSep);
                val = comps.Length >= compIdx ? comps[compIdx - 1] : null;
            }

            if (val == null || subCompIdx <= 0) return val;

            var subComps = val.Split(subSep);
            if (subComps.Length >= subCompIdx)
                return subComps[subCompIdx - 1];

            return null;
        }

        /// <summary>
        /// Returns true if the MSH-9 field starts with the tracked message type code.
        /// </summary>
        private static bool DetectStructuredMsh9(string[] lines, Hl7EncodingCharacters enc)
        {
            // Uses the first line starting with MSH and the message-wide field separator; a
            // missing or too-short MSH returns false.
            var mshLine = lines.FirstOrDefault(l => l.StartsWith("MSH", StringComparison.Ordinal));
            if (mshLine == null || mshLine.Length < 4) return false;

            // MSH-1 overrides are not applied here. After the split, parts[0] is MSH and parts[n -
            // 1] is MSH-n, so MSH-9 is parts[8], and a line with nine parts or fewer returns
            // false.
            var parts = mshLine.Split(enc.FieldSeparator);

            // MSH-9 is at index 8
            if (parts.Length <= 8) return false;

            var msh9Value = parts[8];
            // Prefix compare against the value from UiStrings.WQ(), ignoring case; an MSH-9 with
            // components still matches when its text starts with that value.
            return msh9Value.StartsWith(UiStrings.WQ(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Redacts very large base64 strings in OBX-5 so they don't clutter the tree view.
        /// Normal text is preserved fully.
        /// </summary>
        private static string RedactBase64(string input, char compSep)
        {
            // Null or empty input comes back unchanged.
            if (string.IsNullOrEmpty(input)) return input;

            // For very large values, redact in a single pass without splitting
            if (input.Length > VeryLargeValueThreshold)
            {
                return RedactSingleLargeValue(input, compSep);
            }

            // Each component is judged alone, so short codes stay readable while a base64
            // component is cut: an 80-character base64 component ABCDE…VWXYZ becomes
            // ABCDE<Base64_Redacted>VWXYZ. Join restores the separators, so the component count is
            // preserved.
            var components = input.Split(compSep);
            for (int i = 0; i < components.Length; i++)
            {
                var comp = components[i];
                if (IsLikelyBase64Pdf(comp) && comp.Length > MinBase64RedactionLength)
                {
                    components[i] = comp.Substring(0, 5) + "<Base64_Redacted>" + comp.Substring(comp.Length - 5);
                }
            }
            return string.Join(compSep.ToString(), components);
        }

        /// <summary>
        /// Redacts base64 components of a very large value in a single pass,
        /// keeping only the first and last five characters of each redacted component.
        /// </summary>
        private static string RedactSingleLargeValue(string value, char componentSeparator)
        {
            // Walks the value once, treating each component separator and the end of the string as
            // a component boundary; i runs to len inclusive so the last component is flushed. A
            // separator is written before every component but the first, so a^b^ comes back as
            // a^b^ when nothing is redacted.
            int readPos = 0;
            int count = 0;
            var len = value.Length;
            
            // Output is built in one StringBuilder; it is shorter than the input only where
            // components were redacted.
            var sb = new StringBuilder();
            
            for (int i = 0; i <= len; i++)
            {
                if (i == len || value[i] == componentSeparator)
                {
                    int lenIdx = i - readPos;
                    if (count > 0) sb.Append(componentSeparator);
                    
                    if (readPos < 0 || readPos + lenIdx > value.Length)
                    {
                        readPos = i + 1;
                        count++;
                        continue;
                    }

                    // Components over 50 characters that sample as base64 keep their first five
                    // characters, the marker and their last five: a 60,000-character payload in
                    // component 5 shrinks to 27 characters.
                    if (lenIdx > ShortValueSkipThreshold && IsLikelyBase64Pdf(value, readPos, lenIdx))
                    {
                        var endOfPrefix = Math.Min(5, lenIdx);
                        sb.Append(value.AsSpan(readPos, endOfPrefix));
                        sb.Append("<Base64_Redacted>");
                        if (lenIdx > 10)
                        {
                            var suffixStart = readPos + lenIdx - 5;
                            if (suffixStart >= readPos && suffixStart + 5 <= value.Length)
                            {
                                sb.Append(value.AsSpan(suffixStart, 5));
                            }
                        }
                    }
                    else
                    {
                        // Text and short components are appended from a span, without an
                        // intermediate substring.
                        sb.Append(value.AsSpan(readPos, lenIdx));
                    }
                    
                    readPos = i + 1;
                    count++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Checks whether a section of a string looks like base64 data by sampling its first characters.
        /// </summary>
        private static bool IsLikelyBase64Pdf(string value, int start, int length)
        {
            // Checks only the base64 alphabet (A–Z, a–z, 0–9, +, / and =), nothing about the
            // decoded bytes. Spans under 50 return false, and longer ones have their first
            // min(length, 100) characters counted. Whitespace inside the sample counts against the
            // ratio: 60 characters with 3 spaces gives 57/60 = 0.95, which is not above the limit.
            // Callers must keep start plus the sample length inside value.
            if (length < MinBase64CheckLength) return false;

            var sampleLength = Math.Min(length, Base64SampleLength);
            var base64Chars = 0;
            for (var i = 0; i < sampleLength; i++)
            {
                var c = value[start + i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/' || c == '=')
                    base64Chars++;
            }

            return (double)base64Chars / sampleLength > Base64CharRatio;
        }

        /// <summary>
        /// Validates that OBX-5 field has proper HL7 embedded PDF structure:
        /// the target component (the 5th by default) must exist and look like base64 data.
        /// This prevents accidentally matching large OBX-5 fields that aren't PDFs.
        /// </summary>
        private static bool ValidateOBX5Structure(string fieldValue, int targetComponentIndex = 5, char compSep = '^')
        {
            // Null, empty or a target below 1 returns false.
            if (string.IsNullOrEmpty(fieldValue) || targetComponentIndex < 1) return false;

            var componentNumber = 1;
            var componentStart = 0;

            // Counts components while walking separators; when the separator that closes the
            // target component is found, that component alone is checked. For x^y^z^w^DATA^tail
            // the check covers DATA, and a value with fewer components than the target returns
            // false.
            for (int i = 0; i < fieldValue.Length; i++)
            {
                if (fieldValue[i] != compSep) continue;

                if (componentNumber == targetComponentIndex)
                {
                    var length = i - componentStart;
                    return length > MinBase64CheckLength && IsLikelyBase64Pdf(fieldValue, componentStart, length);
                }

                componentNumber++;
                componentStart = i + 1;
            }

            // Reached when the target is the last component: x^y^z^w^ followed by 60 base64
            // characters is checked here.
            if (componentNumber == targetComponentIndex)
            {
                var length = fieldValue.Length - componentStart;
                return length > MinBase64CheckLength && IsLikelyBase64Pdf(fieldValue, componentStart, length);
            }

            return false;
        }

        /// <summary>
        /// Checks whether a whole value looks like base64 data.
        /// </summary>
        private static bool IsLikelyBase64Pdf(string? value)
        {
            // Null and empty return false; otherwise the whole string is the span, so only its
            // first 100 characters are sampled.
            return !string.IsNullOrEmpty(value) && IsLikelyBase64Pdf(value, 0, value.Length);
        }

        /// <summary>
        /// Determines the embedded content type from the OBX-5 data subtype, then from the type of data.
        /// </summary>
        public static (EmbeddedContentType ContentType, string? Subtype) DetectEmbeddedContentType(string? typeOfData, string? dataSubtype)
        {
            // The subtype is checked first, trimmed and uppercased, so a lower-case or padded
            // subtype still matches; a match returns the UiStrings constant rather than the input
            // text.
            var subtype = dataSubtype?.Trim().ToUpperInvariant();
            if (!string.IsNullOrEmpty(subtype))
            {
                if (subtype == UiStrings.WR())
                    return (EmbeddedContentType.Pdf, UiStrings.WR());
                if (subtype == UiStrings.Wr())
                    return (EmbeddedContentType.Rtf, UiStrings.Wr());
            }

            // Type of data is consulted only when the subtype matched nothing. The UiStrings.WS()
            // branch returns Pdf with the normalized subtype, which may be null; the other two map
            // to the same pairs as the subtype checks.
            var type = typeOfData?.Trim().ToUpperInvariant();
            if (!string.IsNullOrEmpty(type))
            {
                if (type == UiStrings.WS())
                    return (EmbeddedContentType.Pdf, subtype);
                if (type == UiStrings.WR())
                    return (EmbeddedContentType.Pdf, UiStrings.WR());
                if (type == UiStrings.Wr())
                    return (EmbeddedContentType.Rtf, UiStrings.Wr());
            }

            // None with a null subtype when neither component matches; callers in this class then
            // fall back to the base64 alphabet check.
            return (EmbeddedContentType.None, null);
        }

        /// <summary>
        /// Reads components 2 to 4 (type of data, data subtype, encoding) of an OBX-5 value.
        /// </summary>
        private static (string? TypeOfData, string? DataSubtype, string? Encoding) ReadEmbeddedDataComponents(string value, char compSep)
        {
            // Single pass: each component separator, and the end of the string, closes one
            // component, and the loop stops once component 4 is closed, so a long base64 body
            // after it is never copied. For x^TYPE^SUB^ENC^DATA the result is (TYPE, SUB, ENC);
            // empty components and components past the end stay null.
            string? typeOfData = null;
            string? dataSubtype = null;
            string? encoding = null;
            var componentStart = 0;
            var componentNumber = 1;

            // i runs to value.Length inclusive so a last component without a trailing separator is
            // still closed.
            for (var i = 0; i <= value.Length && componentNumber <= 4; i++)
            {
                if (i != value.Length && value[i] != compSep) continue;

                // An empty component reads as null, so x^^SUB yields a null type of data.
                var component = componentStart < i ? value.Substring(componentStart, i - componentStart) : null;
                switch (componentNumber)
                {
                    case 2:
                        typeOfData = component;
                        break;
                    case 3:
                        dataSubtype = component;
                        break;
                    case 4:
                        encoding = component;
                        break;
                }

                componentStart = i + 1;
                componentNumber++;
            }

            return (typeOfData, dataSubtype, encoding);
        }

        /// <summary>
        /// Reads components 2 to 4 of an OBX-5 field inside a segment line without copying the whole field.
        /// Components of 100 or more characters are skipped.
        /// </summary>
        private static (string? TypeOfData, string? DataSubtype, string? Encoding) ReadEmbeddedDataComponentsInRange(string segLine, int fieldStart, int fieldLength, char compSep)
        {
            // Same pass as ReadEmbeddedDataComponents, bounded to fieldStart through fieldStart +
            // fieldLength of the segment line. The loop runs to fieldEnd inclusive so the field's
            // last component is closed without a trailing separator.
            string? typeOfData = null;
            string? dataSubtype = null;
            string? encoding = null;
            var componentStart = fieldStart;
            var componentNumber = 1;
            var fieldEnd = fieldStart + fieldLength;

            for (var i = fieldStart; i <= fieldEnd && componentNumber <= 4; i++)
            {
                if (i != fieldEnd && segLine[i] != compSep) continue;

                var length = i - componentStart;
                // Components of length 0 or of 100 characters and more become null rather than a
                // Substring copy, so a base64 body sitting in components 2 to 4 is never copied.
                var component = length > 0 && length < 100 ? segLine.Substring(componentStart, length) : null;
                switch (componentNumber)
                {
                    case 2:
                        typeOfData = component;
                        break;
                    case 3:
                        dataSubtype = component;
                        break;
                    case 4:
                        encoding = component;
                        break;
                }

                componentStart = i + 1;
                componentNumber++;
            }

            return (typeOfData, dataSubtype, encoding);
        }

        /// <summary>
        /// Detects the embedded content type of an OBX-5 value.
        /// </summary>
        public static (EmbeddedContentType ContentType, string? Subtype) DetectContentTypeFromValue(string value, char componentSeparator)
        {
            // Null or empty input returns None.
            if (string.IsNullOrEmpty(value))
                return (EmbeddedContentType.None, null);

            // Metadata from components 2 and 3 decides first, so a value marked as RTF is reported
            // as Rtf even though its body also passes the base64 test.
            var (typeOfData, dataSubtype, _) = ReadEmbeddedDataComponents(value, componentSeparator);
            var (contentType, subtype) = DetectEmbeddedContentType(typeOfData, dataSubtype);
            if (contentType != EmbeddedContentType.None)
                return (contentType, subtype);

            // Fallback: the whole value sampling as base64, or a component 5 that does; either
            // gives Pdf with no subtype.
            if (IsLikelyBase64Pdf(value) || (value.Contains(componentSeparator) && ValidateOBX5Structure(value, 5, componentSeparator)))
                return (EmbeddedContentType.Pdf, null);

            return (EmbeddedContentType.None, null);
        }

        /// <summary>
        /// Detects the embedded content type of an OBX-5 field inside a (large) segment line.
        /// </summary>
        public static (EmbeddedContentType ContentType, string? Subtype) DetectContentTypeFromLargeField(string segLine, int fieldStart, int fieldLength, char componentSeparator)
        {
            // Same decision order as DetectContentTypeFromValue, but reads the line in place so
            // large fields are never copied whole. The fallback checks only component 5, never the
            // field as a whole.
            var (typeOfData, dataSubtype, _) = ReadEmbeddedDataComponentsInRange(segLine, fieldStart, fieldLength, componentSeparator);
            var (contentType, subtype) = DetectEmbeddedContentType(typeOfData, dataSubtype);
            if (contentType != EmbeddedContentType.None)
                return (contentType, subtype);

            if (IsBase64PdfInLargeField(segLine, fieldStart, fieldLength, componentSeparator))
                return (EmbeddedContentType.Pdf, null);

            return (EmbeddedContentType.None, null);
        }

        /// <summary>
        /// Extracts the first embedded document (base64 data, content type and subtype) found in an OBX-5 field.
        /// </summary>
        public static (string? Data, EmbeddedContentType ContentType, string? Subtype) ExtractEmbeddedDataFromRawMessage(string rawMessage)
        {
            // Same scan as ExtractBase64FromRawMessage, but OBX-5 needs only more than 100
            // characters, must first be recognized by DetectContentTypeFromLargeField, and the
            // type and subtype come back with the data. The first OBX line that yields data wins;
            // with none the result is (null, None, null).
            rawMessage = Hl7LineEndings.Normalize(rawMessage);
            var enc = Hl7EncodingCharacters.FromMessage(rawMessage);
            var lines = rawMessage.Split(RecordSeparator, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                // Only check OBX segments
                if (!line.StartsWith($"OBX{enc.FieldSeparator}")) continue;

                var fs = enc.FieldSeparator;
                var fieldStart = 0;
                var fieldIndex = 0;
                // fieldIndex counts field separators; the fifth opens OBX-5 and the sixth closes
                // it.
                for (var i = 0; i < line.Length; i++)
                {
                    if (line[i] != fs) continue;
                    fieldIndex++;
                    if (fieldIndex == 5)
                    {
                        fieldStart = i + 1;
                        continue;
                    }
                    if (fieldIndex != 6) continue;
                    var fieldLength = i - fieldStart;
                    if (fieldLength <= MinEmbeddedFieldLength)
                        break;

                    var (contentType, subtype) = DetectContentTypeFromLargeField(line, fieldStart, fieldLength, enc.ComponentSeparator);
                    if (contentType == EmbeddedContentType.None)
                        break;

                    // A recognized type still needs base64 in component 5, or this line yields
                    // nothing. Breaking out leaves fieldIndex at 6, so the tail check below is
                    // skipped.
                    var data = TryExtractBase64PdfFromField(line, fieldStart, fieldLength, enc.ComponentSeparator);
                    if (data == null)
                        break;

                    return (data, contentType, subtype);
                }

                // Also handle OBX-5 as the last field (no trailing field separator)
                if (fieldIndex != 5 || fieldStart <= 0) continue;

                // Reached only when OBX-5 is the last field of the line.
                var lastFieldLength = line.Length - fieldStart;
                if (lastFieldLength <= MinEmbeddedFieldLength)
                    continue;

                var (lastContentType, lastSubtype) = DetectContentTypeFromLargeField(line, fieldStart, lastFieldLength, enc.ComponentSeparator);
                if (lastContentType == EmbeddedContentType.None)
                    continue;

                var lastData = TryExtractBase64PdfFromField(line, fieldStart, lastFieldLength, enc.ComponentSeparator);
                if (lastData != null)
                    return (lastData, lastContentType, lastSubtype);
            }

            return (null, EmbeddedContentType.None, null);
        }

        /// <summary>
        /// Maps field keys, in the segment-hyphen-number form the callers build, to data type
        /// names. GetDataTypeForField uses it as a yes/no gate for the [type] tag, and
        /// CreateFieldValueNode uses it as the fallback parent type for component counts and names.
        /// The collection initializer calls Add, so a duplicate key throws while the class
        /// initializes and every member of the class then fails.
        /// </summary>
        private static readonly Dictionary<string, string> FieldDataTypes = new()
        {
            { UiStrings.Ws(), UiStrings.It() },
            { UiStrings.WT(), UiStrings.It() },
            { UiStrings.Wt(), UiStrings.It() },
            { UiStrings.WU(), UiStrings.It() },
            { UiStrings.Wu(), UiStrings.KY() },
            { UiStrings.WV(), UiStrings.KV() },
            { UiStrings.Wv(), UiStrings.KX() },
            { UiStrings.WW(), UiStrings.Ks() },
            { UiStrings.Ww(), UiStrings.kE() },
            { UiStrings.WX(), UiStrings.kE() },
            { UiStrings.Wx(), UiStrings.Kn() },
            { UiStrings.WY(), UiStrings.Kn() },
            { UiStrings.Wy(), UiStrings.kM() },
            { UiStrings.WZ(), UiStrings.kF() },
            { UiStrings.Wz(), UiStrings.Kn() },
            { UiStrings.wA(), UiStrings.It() },
            { UiStrings.wa(), UiStrings.Kr() },
            { UiStrings.wB(), UiStrings.Kr() },
            { UiStrings.wb(), UiStrings.kB() },
            { UiStrings.wC(), UiStrings.kB() },
            { UiStrings.wc(), UiStrings.Kn() },
            { UiStrings.wD(), UiStrings.kM() },
            { UiStrings.wd(), UiStrings.kB() },
            { UiStrings.wE(), UiStrings.kM() },
            { UiStrings.we(), UiStrings.kC() },
            { UiStrings.wF(), UiStrings.kD() },
            { UiStrings.wf(), UiStrings.kD() },
            { UiStrings.wG(), UiStrings.kM() },
            { UiStrings.wg(), UiStrings.kM() },
            { UiStrings.wH(), UiStrings.kM() },
            { UiStrings.wh(), UiStrings.Kr() },
            { UiStrings.wI(), UiStrings.Kr() },
            { UiStrings.wi(), UiStrings.kM() },
            { UiStrings.wJ(), UiStrings.kM() },
            { UiStrings.wj(), UiStrings.kM() },
            { UiStrings.wK(), UiStrings.Kn() },
            { UiStrings.wk(), UiStrings.kM() },
            { UiStrings.wL(), UiStrings.kM() },
            { UiStrings.wl(), UiStrings.kM() },
            { UiStrings.wM(), UiStrings.kE() },
            { UiStrings.wm(), UiStrings.kF() },
            { UiStrings.wN(), UiStrings.kE() },
            { UiStrings.wn(), UiStrings.kM() },
            { UiStrings.wO(), UiStrings.kB() },
            { UiStrings.wo(), UiStrings.kM() },
            { UiStrings.wP(), UiStrings.kC() },
            { UiStrings.wp(), UiStrings.kD() },
            { UiStrings.wQ(), UiStrings.kD() },
            { UiStrings.wq(), UiStrings.kM() },
            { UiStrings.wR(), UiStrings.kE() },
            { UiStrings.wr(), UiStrings.kM() },
            { UiStrings.wS(), UiStrings.kM() },
            { UiStrings.ws(), UiStrings.Kn() },
            { UiStrings.wT(), UiStrings.kM() },
            { UiStrings.wt(), UiStrings.kM() },
            { UiStrings.wU(), UiStrings.kM() },
            { UiStrings.wu(), UiStrings.kM() },
            { UiStrings.wV(), UiStrings.kB() },
            { UiStrings.wv(), UiStrings.kM() },
            { UiStrings.wW(), UiStrings.kM() },
            { UiStrings.ww(), UiStrings.kM() },
            { UiStrings.wX(), UiStrings.kB() },
            { UiStrings.wx(), UiStrings.kD() },
            { UiStrings.wY(), UiStrings.kC() },
            { UiStrings.wy(), UiStrings.Kr() },
            { UiStrings.wZ(), UiStrings.kM() },
            { UiStrings.wz(), UiStrings.kM() },
            { UiStrings.XA(), UiStrings.KU() },
            { UiStrings.Xa(), UiStrings.kM() },
            { UiStrings.XB(), UiStrings.Kr() },
            { UiStrings.Xb(), UiStrings.KU() },
            { UiStrings.XC(), UiStrings.kF() },
            { UiStrings.Xc(), UiStrings.kF() },
            { UiStrings.XD(), UiStrings.kF() },
            { UiStrings.Xd(), UiStrings.kM() },
            { UiStrings.XE(), UiStrings.KU() },
            { UiStrings.Xe(), UiStrings.kM() },
            { UiStrings.XF(), UiStrings.kM() },
            { UiStrings.Xf(), UiStrings.kF() },
            { UiStrings.XG(), UiStrings.kM() },
            { UiStrings.Xg(), UiStrings.Kr() },
            { UiStrings.XH(), UiStrings.kW() },
            { UiStrings.Xh(), UiStrings.kM() },
            { UiStrings.XI(), UiStrings.le() },
            { UiStrings.Xi(), UiStrings.kM() },
            { UiStrings.XJ(), UiStrings.kM() },
            { UiStrings.Xj(), UiStrings.KU() },
            { UiStrings.XK(), UiStrings.KU() },
            { UiStrings.Xk(), UiStrings.Kn() },
            { UiStrings.XL(), UiStrings.Kn() },
            { UiStrings.Xl(), UiStrings.Kr() },
            { UiStrings.XM(), UiStrings.kF() },
            { UiStrings.Xm(), UiStrings.KU() },
            { UiStrings.XN(), UiStrings.kM() },
            { UiStrings.Xn(), UiStrings.kM() },
            { UiStrings.XO(), UiStrings.kM() },
            { UiStrings.Xo(), UiStrings.Kn() },
            { UiStrings.XP(), UiStrings.Kn() },
            { UiStrings.Xp(), UiStrings.kF() },
            { UiStrings.XQ(), UiStrings.kE() },
            { UiStrings.Xq(), UiStrings.kM() },
            { UiStrings.XR(), UiStrings.Kn() },
            { UiStrings.Xr(), UiStrings.kM() },
            { UiStrings.XS(), UiStrings.kM() },
            { UiStrings.Xs(), UiStrings.kM() },
            { UiStrings.XT(), UiStrings.kM() },
            { UiStrings.Xt(), UiStrings.kM() },
            { UiStrings.XU(), UiStrings.kM() },
            { UiStrings.Xu(), UiStrings.kM() },
            { UiStrings.XV(), UiStrings.Kd() },
            { UiStrings.Xv(), UiStrings.kM() },
            { UiStrings.XW(), UiStrings.kM() },
            { UiStrings.Xw(), UiStrings.kF() },
            { UiStrings.XX(), UiStrings.kM() },
            { UiStrings.Xx(), UiStrings.Ks() },
            { UiStrings.XY(), UiStrings.kM() },
            { UiStrings.Xy(), UiStrings.kN() },
            { UiStrings.XZ(), UiStrings.Kn() },
            { UiStrings.Xz(), UiStrings.kB() },
            { UiStrings.xA(), UiStrings.kN() },
            { UiStrings.xa(), UiStrings.Kn() },
            { UiStrings.xB(), UiStrings.kM() },
            { UiStrings.xb(), UiStrings.kF() },
            { UiStrings.xC(), UiStrings.kF() },
            { UiStrings.xc(), UiStrings.kF() },
            { UiStrings.xD(), UiStrings.kM() },
            { UiStrings.xd(), UiStrings.kN() },
            { UiStrings.xE(), UiStrings.Ks() },
            { UiStrings.xe(), UiStrings.KU() },
            { UiStrings.xF(), UiStrings.Ks() },
            { UiStrings.xf(), UiStrings.Kr() },
            { UiStrings.xG(), UiStrings.kB() },
            { UiStrings.xg(), UiStrings.kB() },
            { UiStrings.xH(), UiStrings.kC() },
            { UiStrings.xh(), UiStrings.kD() },
            { UiStrings.xI(), UiStrings.kD() },
            { UiStrings.xi(), UiStrings.Kn() },
            { UiStrings.xJ(), UiStrings.kM() },
            { UiStrings.xj(), UiStrings.kM() },
            { UiStrings.xK(), UiStrings.kM() },
            { UiStrings.xk(), UiStrings.kE() },
            { UiStrings.xL(), UiStrings.kC() },
            { UiStrings.xl(), UiStrings.kD() },
            { UiStrings.xM(), UiStrings.Kr() },
            { UiStrings.xm(), UiStrings.kE() },
            { UiStrings.xN(), UiStrings.Kn() },
            { UiStrings.xn(), UiStrings.Kr() },
            { UiStrings.xO(), UiStrings.kM() },
            { UiStrings.xo(), UiStrings.kM() },
            { UiStrings.xP(), UiStrings.kM() },
            { UiStrings.xp(), UiStrings.kM() },
            { UiStrings.xQ(), UiStrings.kM() },
            { UiStrings.xq(), UiStrings.kM() },
            { UiStrings.xR(), UiStrings.kB() },
            { UiStrings.xr(), UiStrings.kM() },
            { UiStrings.xS(), UiStrings.kM() },
            { UiStrings.xs(), UiStrings.kB() },
            { UiStrings.xT(), UiStrings.kD() },
            { UiStrings.xt(), UiStrings.kC() },
            { UiStrings.xU(), UiStrings.Kr() },
            { UiStrings.xu(), UiStrings.kE() },
            { UiStrings.xV(), UiStrings.kW() },
            { UiStrings.xv(), UiStrings.kM() },
            { UiStrings.xW(), UiStrings.kM() },
            { UiStrings.xw(), UiStrings.Kr() },
            { UiStrings.xX(), UiStrings.kE() },
            { UiStrings.xx(), UiStrings.kC() },
            { UiStrings.xY(), UiStrings.kB() },
            { UiStrings.xy(), UiStrings.kD() },
            { UiStrings.xZ(), UiStrings.Kr() },
            { UiStrings.xz(), UiStrings.kE() },
            { UiStrings.YA(), UiStrings.kB() },
            { UiStrings.Ya(), UiStrings.kM() },
            { UiStrings.YB(), UiStrings.Kn() },
            { UiStrings.Yb(), UiStrings.kC() },
            { UiStrings.YC(), UiStrings.kM() },
            { UiStrings.Yc(), UiStrings.kM() },
            { UiStrings.YD(), UiStrings.kC() },
            { UiStrings.Yd(), UiStrings.kM() },
            { UiStrings.YE(), UiStrings.Kr() },
            { UiStrings.Ye(), UiStrings.Kr() },
            { UiStrings.YF(), UiStrings.kF() },
            { UiStrings.Yf(), UiStrings.kB() },
            { UiStrings.YG(), UiStrings.kB() },
            { UiStrings.Yg(), UiStrings.kB() },
            { UiStrings.YH(), UiStrings.Kr() },
            { UiStrings.Yh(), UiStrings.kB() },
            { UiStrings.YI(), UiStrings.kB() },
            { UiStrings.Yi(), UiStrings.kD() },
            { UiStrings.YJ(), UiStrings.kB() },
            { UiStrings.Yj(), UiStrings.kD() },
            { UiStrings.YK(), UiStrings.kD() },
            { UiStrings.Yk(), UiStrings.kD() },
            { UiStrings.YL(), UiStrings.kD() },
            { UiStrings.Yl(), UiStrings.kE() },
            { UiStrings.YM(), UiStrings.kE() },
            { UiStrings.Ym(), UiStrings.kM() },
            { UiStrings.YN(), UiStrings.kM() },
            { UiStrings.Yn(), UiStrings.Kr() },
            { UiStrings.YO(), UiStrings.kF() },
            { UiStrings.Yo(), UiStrings.Kn() },
            { UiStrings.YP(), UiStrings.Kn() },
            { UiStrings.Yp(), UiStrings.kF() },
            { UiStrings.YQ(), UiStrings.kF() },
            { UiStrings.Yq(), UiStrings.kD() },
            { UiStrings.YR(), UiStrings.kD() },
            { UiStrings.Yr(), UiStrings.kM() },
            { UiStrings.YS(), UiStrings.kM() },
            { UiStrings.Ys(), UiStrings.kD() },
            { UiStrings.YT(), UiStrings.kF() },
            { UiStrings.Yt(), UiStrings.kF() },
            { UiStrings.YU(), UiStrings.Kn() },
            { UiStrings.Yu(), UiStrings.kM() },
            { UiStrings.YV(), UiStrings.kF() },
            { UiStrings.Yv(), UiStrings.kC() },
            { UiStrings.YW(), UiStrings.Ks() },
            { UiStrings.Yw(), UiStrings.Ks() },
            { UiStrings.YX(), UiStrings.Ks() },
            { UiStrings.Yx(), UiStrings.Kn() },
            { UiStrings.YY(), UiStrings.kF() },
            { UiStrings.Yy(), UiStrings.kF() },
            { UiStrings.YZ(), UiStrings.kF() },
            { UiStrings.Yz(), UiStrings.KU() },
            { UiStrings.yA(), UiStrings.kD() },
            { UiStrings.ya(), UiStrings.Kn() },
            { UiStrings.yB(), UiStrings.kM() },
            { UiStrings.yb(), UiStrings.kM() },
            { UiStrings.yC(), UiStrings.kM() },
            { UiStrings.yc(), UiStrings.kF() },
            { UiStrings.yD(), UiStrings.kM() },
            { UiStrings.yd(), UiStrings.kE() },
            { UiStrings.yE(), UiStrings.kC() },
            { UiStrings.ye(), UiStrings.kD() },
            { UiStrings.yF(), UiStrings.kC() },
            { UiStrings.yf(), UiStrings.Kn() },
            { UiStrings.yG(), UiStrings.kM() },
            { UiStrings.yg(), UiStrings.kM() },
            { UiStrings.yH(), UiStrings.kM() },
            { UiStrings.yh(), UiStrings.Kr() },
            { UiStrings.yI(), UiStrings.Ks() },
            { UiStrings.yi(), UiStrings.Ks() },
            { UiStrings.yJ(), UiStrings.kM() },
            { UiStrings.yj(), UiStrings.Kn() },
            { UiStrings.yK(), UiStrings.Kn() },
            { UiStrings.yk(), UiStrings.Kn() },
            { UiStrings.yL(), UiStrings.kF() },
            { UiStrings.yl(), UiStrings.kM() },
            { UiStrings.yM(), UiStrings.Kn() },
            { UiStrings.ym(), UiStrings.kF() },
            { UiStrings.yN(), UiStrings.kD() },
            { UiStrings.yn(), UiStrings.Kn() },
            { UiStrings.yO(), UiStrings.kF() },
            { UiStrings.yo(), UiStrings.KZ() },
            { UiStrings.yP(), UiStrings.KZ() },
            { UiStrings.yp(), UiStrings.KZ() },
            { UiStrings.yQ(), UiStrings.KZ() },
            { UiStrings.yq(), UiStrings.Kn() },
            { UiStrings.yR(), UiStrings.kN() },
            { UiStrings.yr(), UiStrings.kN() },
            { UiStrings.yS(), UiStrings.kM() },
            { UiStrings.ys(), UiStrings.kM() },
            { UiStrings.yT(), UiStrings.kM() },
            { UiStrings.yt(), UiStrings.kM() },
            { UiStrings.yU(), UiStrings.kM() },
            { UiStrings.yu(), UiStrings.kM() },
            { UiStrings.yV(), UiStrings.Kn() },
            { UiStrings.yv(), UiStrings.kM() },
            { UiStrings.yW(), UiStrings.kF() },
            { UiStrings.yw(), UiStrings.kM() },
            { UiStrings.yX(), UiStrings.Ks() },
            { UiStrings.yx(), UiStrings.Kn() },
            { UiStrings.yY(), UiStrings.Ks() },
            { UiStrings.yy(), UiStrings.kE() },
            { UiStrings.yZ(), UiStrings.kC() },
            { UiStrings.yz(), UiStrings.kF() },
            { UiStrings.ZA(), UiStrings.kM() },
            { UiStrings.Za(), UiStrings.kM() },
            { UiStrings.ZB(), UiStrings.kF() },
            { UiStrings.Zb(), UiStrings.Kn() },
            { UiStrings.ZC(), UiStrings.Ks() },
            { UiStrings.Zc(), UiStrings.kM() },
            { UiStrings.ZD(), UiStrings.kF() },
            { UiStrings.Zd(), UiStrings.Kn() },
            { UiStrings.ZE(), UiStrings.Kn() },
            { UiStrings.Ze(), UiStrings.kM() },
            { UiStrings.ZF(), UiStrings.kM() },
            { UiStrings.Zf(), UiStrings.kM() },
            { UiStrings.ZG(), UiStrings.kC() },
            { UiStrings.Zg(), UiStrings.kD() },
            { UiStrings.ZH(), UiStrings.KU() },
            { UiStrings.Zh(), UiStrings.kE() },
            { UiStrings.ZI(), UiStrings.kM() },
            { UiStrings.Zi(), UiStrings.Kn() },
            { UiStrings.ZJ(), UiStrings.kF() },
            { UiStrings.Zj(), UiStrings.Kn() },
            { UiStrings.ZK(), UiStrings.Kn() },
            { UiStrings.Zk(), UiStrings.Kn() },
            { UiStrings.ZL(), UiStrings.kF() },
            { UiStrings.Zl(), UiStrings.kF() },
            { UiStrings.ZM(), UiStrings.kF() },
            { UiStrings.Zm(), UiStrings.Ks() },
            { UiStrings.ZN(), UiStrings.Ks() },
            { UiStrings.Zn(), UiStrings.Ks() },
            { UiStrings.ZO(), UiStrings.Ks() },
            { UiStrings.Zo(), UiStrings.LH() },
            { UiStrings.ZP(), UiStrings.kF() },
            { UiStrings.Zp(), UiStrings.Kn() },
            { UiStrings.ZQ(), UiStrings.Kn() },
            { UiStrings.Zq(), UiStrings.kM() },
            { UiStrings.ZR(), UiStrings.kM() },
            { UiStrings.Zr(), UiStrings.kM() },
            { UiStrings.ZS(), UiStrings.kM() },
            { UiStrings.Zs(), UiStrings.kF() },
            { UiStrings.ZT(), UiStrings.kZ() },
            { UiStrings.Zt(), UiStrings.kM() },
            { UiStrings.ZU(), UiStrings.kM() },
            { UiStrings.Zu(), UiStrings.kM() },
            { UiStrings.ZV(), UiStrings.kM() },
            { UiStrings.Zv(), UiStrings.Kn() },
            { UiStrings.ZW(), UiStrings.kM() },
            { UiStrings.Zw(), UiStrings.KU() },
            { UiStrings.ZX(), UiStrings.kC() },
            { UiStrings.Zx(), UiStrings.kM() },
            { UiStrings.ZY(), UiStrings.kM() },
            { UiStrings.Zy(), UiStrings.kM() },
            { UiStrings.ZZ(), UiStrings.kM() },
            { UiStrings.Zz(), UiStrings.kY() },
            { UiStrings.zA(), UiStrings.kM() },
            { UiStrings.za(), UiStrings.kF() },
            { UiStrings.zB(), UiStrings.kF() },
            { UiStrings.zb(), UiStrings.kM() },
            { UiStrings.zC(), UiStrings.kM() },
            { UiStrings.zc(), UiStrings.kM() },
            { UiStrings.zD(), UiStrings.kM() },
            { UiStrings.zd(), UiStrings.kM() },
            { UiStrings.zE(), UiStrings.kM() },
            { UiStrings.ze(), UiStrings.Kn() },
            { UiStrings.zF(), UiStrings.kM() },
            { UiStrings.zf(), UiStrings.kM() },
            { UiStrings.zG(), UiStrings.kM() },
            { UiStrings.zg(), UiStrings.kM() },
            { UiStrings.zH(), UiStrings.kM() },
            { UiStrings.zh(), UiStrings.kM() },
            { UiStrings.zI(), UiStrings.Ks() },
            { UiStrings.zi(), UiStrings.Ks() },
            { UiStrings.zJ(), UiStrings.kM() },
            { UiStrings.zj(), UiStrings.kM() },
            { UiStrings.zK(), UiStrings.kM() },
            { UiStrings.zk(), UiStrings.kN() },
            { UiStrings.zL(), UiStrings.kF() },
            { UiStrings.zl(), UiStrings.kD() },
            { UiStrings.zM(), UiStrings.kC() },
            { UiStrings.zm(), UiStrings.KU() },
            { UiStrings.zN(), UiStrings.kF() },
            { UiStrings.zn(), UiStrings.kD() },
            { UiStrings.zO(), UiStrings.kC() },
            { UiStrings.zo(), UiStrings.KU() },
            { UiStrings.zP(), UiStrings.kF() },
            { UiStrings.zp(), UiStrings.kD() },
            { UiStrings.zQ(), UiStrings.KU() },
            { UiStrings.zq(), UiStrings.Ks() },
            { UiStrings.zR(), UiStrings.Ks() },
            { UiStrings.zr(), UiStrings.kM() },
            { UiStrings.zS(), UiStrings.Ks() },
            { UiStrings.zs(), UiStrings.Ks() },
            { UiStrings.zT(), UiStrings.kM() },
            { UiStrings.zt(), UiStrings.kM() },
            { UiStrings.zU(), UiStrings.kM() },
            { UiStrings.zu(), UiStrings.kN() },
            { UiStrings.zV(), UiStrings.Kn() },
            { UiStrings.zv(), UiStrings.kN() },
            { UiStrings.zW(), UiStrings.kM() },
            { UiStrings.zw(), UiStrings.KU() },
            { UiStrings.zX(), UiStrings.kM() },
            { UiStrings.zx(), UiStrings.kM() },
            { UiStrings.zY(), UiStrings.Kn() },
            { UiStrings.zy(), UiStrings.kN() },
            { UiStrings.zZ(), UiStrings.kM() },
            { UiStrings.zz(), UiStrings.kF() },
            { UiStrings.aAA(), UiStrings.kM() },
            { UiStrings.aAa(), UiStrings.kM() },
            { UiStrings.aAB(), UiStrings.Kn() },
            { UiStrings.aAb(), UiStrings.kN() },
            { UiStrings.aAC(), UiStrings.kM() },
            { UiStrings.aAc(), UiStrings.kM() },
            { UiStrings.aAD(), UiStrings.Kn() },
            { UiStrings.aAd(), UiStrings.kN() },
            { UiStrings.aAE(), UiStrings.kM() },
            { UiStrings.aAe(), UiStrings.kM() },
            { UiStrings.aAF(), UiStrings.kM() },
            { UiStrings.aAf(), UiStrings.Kr() },
            { UiStrings.aAG(), UiStrings.Kr() },
            { UiStrings.aAg(), UiStrings.Kr() },
            { UiStrings.aAH(), UiStrings.Kr() },
            { UiStrings.aAh(), UiStrings.Kr() },
            { UiStrings.aAI(), UiStrings.Kr() },
            { UiStrings.aAi(), UiStrings.kB() },
            { UiStrings.aAJ(), UiStrings.lr() },
            { UiStrings.aAj(), UiStrings.lr() },
            { UiStrings.aAK(), UiStrings.kM() },
            { UiStrings.aAk(), UiStrings.kM() },
            { UiStrings.aAL(), UiStrings.kM() },
            { UiStrings.aAl(), UiStrings.kM() },
            { UiStrings.aAM(), UiStrings.kM() },
            { UiStrings.aAm(), UiStrings.kM() },
            { UiStrings.aAN(), UiStrings.kM() },
            { UiStrings.aAn(), UiStrings.kM() },
            { UiStrings.aAO(), UiStrings.Kd() },
            { UiStrings.aAo(), UiStrings.kM() },
            { UiStrings.aAP(), UiStrings.kM() },
            { UiStrings.aAp(), UiStrings.kT() },
            { UiStrings.aAQ(), UiStrings.Kn() },
            { UiStrings.aAq(), UiStrings.Kn() },
            { UiStrings.aAR(), UiStrings.kM() },
            { UiStrings.aAr(), UiStrings.kM() },
            { UiStrings.aAS(), UiStrings.kM() },
            { UiStrings.aAs(), UiStrings.kM() },
            { UiStrings.aAT(), UiStrings.kM() },
            { UiStrings.aAt(), UiStrings.kM() },
            { UiStrings.aAU(), UiStrings.kM() },
            { UiStrings.aAu(), UiStrings.Kr() },
            { UiStrings.aAV(), UiStrings.Kr() },
            { UiStrings.aAv(), UiStrings.Ks() },
            { UiStrings.aAW(), UiStrings.kT() },
            { UiStrings.aAw(), UiStrings.Kn() },
            { UiStrings.aAX(), UiStrings.kM() },
            { UiStrings.aAx(), UiStrings.kM() },
            { UiStrings.aAY(), UiStrings.kM() },
            { UiStrings.aAy(), UiStrings.kM() },
            { UiStrings.aAZ(), UiStrings.KU() },
            { UiStrings.aAz(), UiStrings.kM() },
            { UiStrings.aaA(), UiStrings.kF() },
            { UiStrings.aaa(), UiStrings.kF() },
            { UiStrings.aaB(), UiStrings.Ks() },
            { UiStrings.aab(), UiStrings.kF() },
            { UiStrings.aaC(), UiStrings.kN() },
            { UiStrings.aac(), UiStrings.kN() },
            { UiStrings.aaD(), UiStrings.kM() },
            { UiStrings.aad(), UiStrings.kM() },
            { UiStrings.aaE(), UiStrings.Kr() },
            { UiStrings.aae(), UiStrings.kE() },
            { UiStrings.aaF(), UiStrings.kE() },
            { UiStrings.aaf(), UiStrings.kM() },
            { UiStrings.aaG(), UiStrings.kM() },
            { UiStrings.aag(), UiStrings.kM() },
            { UiStrings.aaH(), UiStrings.kD() },
            { UiStrings.aah(), UiStrings.kE() },
            { UiStrings.aaI(), UiStrings.Kn() },
        };

        /// <summary>
        /// Role labels in MSH-2 character order; the array's length caps how many characters
        /// ParseEncodingCharacters labels.
        /// </summary>
        private static readonly string[] EncodingCharRoles =
        {
            UiStrings.aai(),
            UiStrings.aaJ(),
            UiStrings.aaj(),
            UiStrings.aaK()
        };
    }
}
