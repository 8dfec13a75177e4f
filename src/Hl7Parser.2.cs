using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviRo
{
    /// <summary>
    /// Turns raw HL7 text into ParsedNode trees and pulls single values and embedded Base64 out of
    /// it. Fields missing from FieldDataTypes get no type, and their components are labelled by
    /// number only.
    /// </summary>
    public static class Hl7Parser
    {
        // Threshold for treating a segment as a large segment
        private const int LargeSegmentThreshold = 100000;

        // Data type mappings for common HL7 fields
        private static readonly Dictionary<string, string> FieldDataTypes = new()
        {
            // MSH fields
            { "MSH-3", "HD" }, { "MSH-4", "HD" }, { "MSH-5", "HD" }, { "MSH-6", "HD" },
            { "MSH-9", "MSG" }, { "MSH-11", "PT" }, { "MSH-12", "VID" }, { "MSH-21", "EI" },
            { "MSH-22", "XON" }, { "MSH-23", "XON" },
            
            // EVN fields
            { "EVN-2", "TS" }, { "EVN-3", "TS" }, { "EVN-4", "CWE" }, { "EVN-5", "XCN" }, 
            { "EVN-6", "TS" }, { "EVN-7", "HD" },
            
            // PID fields
            { "PID-3", "CX" }, { "PID-4", "CX" }, { "PID-5", "XPN" }, { "PID-6", "XPN" },
            { "PID-7", "TS" }, { "PID-8", "CWE" }, { "PID-9", "XPN" }, { "PID-10", "CWE" },
            { "PID-11", "XAD" }, { "PID-13", "XTN" }, { "PID-14", "XTN" }, { "PID-15", "CWE" },
            { "PID-16", "CWE" }, { "PID-17", "CWE" }, { "PID-18", "CX" }, { "PID-21", "CX" },
            { "PID-22", "CWE" }, { "PID-26", "CWE" }, { "PID-28", "CWE" }, { "PID-29", "TS" },
            { "PID-35", "CWE" }, { "PID-36", "CWE" }, { "PID-40", "CWE" },
            
            // PD1 fields
            { "PD1-3", "XON" }, { "PD1-4", "XCN" }, { "PD1-14", "XON" }, { "PD1-15", "CWE" },
            
            // NK1 fields
            { "NK1-2", "XPN" }, { "NK1-3", "CWE" }, { "NK1-4", "XAD" }, { "NK1-5", "XTN" },
            { "NK1-6", "XTN" }, { "NK1-7", "CWE" }, { "NK1-13", "XON" }, { "NK1-14", "CWE" },
            { "NK1-15", "CWE" }, { "NK1-16", "TS" }, { "NK1-19", "CWE" }, { "NK1-20", "CWE" },
            { "NK1-22", "CWE" }, { "NK1-25", "CWE" }, { "NK1-26", "XPN" }, { "NK1-27", "CWE" },
            { "NK1-28", "CWE" }, { "NK1-29", "CWE" }, { "NK1-30", "XPN" }, { "NK1-31", "XTN" },
            { "NK1-32", "XAD" }, { "NK1-33", "CX" }, { "NK1-35", "CWE" },
            
            // PV1 fields
            { "PV1-2", "CWE" }, { "PV1-3", "PL" }, { "PV1-4", "CWE" }, { "PV1-5", "CX" },
            { "PV1-6", "PL" }, { "PV1-7", "XCN" }, { "PV1-8", "XCN" }, { "PV1-9", "XCN" },
            { "PV1-10", "CWE" }, { "PV1-11", "PL" }, { "PV1-14", "CWE" }, { "PV1-15", "CWE" },
            { "PV1-17", "XCN" }, { "PV1-18", "CWE" }, { "PV1-19", "CX" }, { "PV1-20", "FC" },
            { "PV1-36", "CWE" }, { "PV1-37", "DLD" }, { "PV1-38", "CWE" }, { "PV1-39", "CWE" },
            { "PV1-42", "PL" }, { "PV1-43", "PL" }, { "PV1-44", "TS" }, { "PV1-45", "TS" },
            { "PV1-50", "CX" }, { "PV1-52", "XCN" },
            
            // PV2 fields
            { "PV2-1", "PL" }, { "PV2-2", "CWE" }, { "PV2-3", "CWE" }, { "PV2-4", "CWE" },
            { "PV2-8", "TS" }, { "PV2-9", "TS" }, { "PV2-13", "XCN" }, { "PV2-23", "XON" },
            { "PV2-24", "CWE" }, { "PV2-33", "TS" }, { "PV2-38", "CWE" }, { "PV2-40", "CWE" },
            { "PV2-41", "CWE" }, { "PV2-42", "CWE" },
            
            // AL1 fields
            { "AL1-2", "CWE" }, { "AL1-3", "CWE" }, { "AL1-4", "CWE" }, { "AL1-5", "ST" },
            
            // DG1 fields
            { "DG1-3", "CWE" }, { "DG1-6", "CWE" }, { "DG1-16", "XCN" }, { "DG1-17", "CWE" },
            { "DG1-20", "EI" }, { "DG1-21", "CWE" },
            
            // DRG fields
            { "DRG-1", "CNE" }, { "DRG-2", "TS" }, { "DRG-12", "XPN" },
            
            // PR1 fields
            { "PR1-3", "CNE" }, { "PR1-5", "TS" }, { "PR1-6", "CWE" }, { "PR1-8", "XCN" },
            { "PR1-11", "XCN" }, { "PR1-12", "XCN" }, { "PR1-15", "CWE" }, { "PR1-16", "CNE" },
            { "PR1-19", "EI" }, { "PR1-23", "PL" }, { "PR1-25", "EI" },
            
            // GT1 fields
            { "GT1-2", "CX" }, { "GT1-3", "XPN" }, { "GT1-4", "XPN" }, { "GT1-5", "XAD" },
            { "GT1-6", "XTN" }, { "GT1-7", "XTN" }, { "GT1-8", "TS" }, { "GT1-9", "CWE" },
            { "GT1-10", "CWE" }, { "GT1-11", "CWE" }, { "GT1-16", "XON" }, { "GT1-17", "XAD" },
            { "GT1-18", "XTN" }, { "GT1-19", "CX" }, { "GT1-21", "XON" }, { "GT1-24", "TS" },
            { "GT1-29", "CX" }, { "GT1-30", "CWE" }, { "GT1-35", "CWE" }, { "GT1-36", "CWE" },
            { "GT1-38", "CWE" }, { "GT1-40", "CWE" }, { "GT1-41", "CWE" }, { "GT1-42", "XPN" },
            { "GT1-43", "CWE" }, { "GT1-44", "CWE" }, { "GT1-45", "XPN" }, { "GT1-46", "XTN" },
            { "GT1-47", "XAD" }, { "GT1-48", "CX" }, { "GT1-51", "XON" }, { "GT1-55", "FC" },
            { "GT1-56", "CWE" },
            
            // IN1 fields
            { "IN1-2", "CWE" }, { "IN1-3", "CX" }, { "IN1-4", "XON" }, { "IN1-5", "XAD" },
            { "IN1-6", "XPN" }, { "IN1-7", "XTN" }, { "IN1-10", "CX" }, { "IN1-11", "XON" },
            { "IN1-16", "XPN" }, { "IN1-17", "CWE" }, { "IN1-18", "TS" }, { "IN1-19", "XAD" },
            { "IN1-35", "CWE" }, { "IN1-43", "CWE" }, { "IN1-44", "XAD" }, { "IN1-47", "CWE" },
            { "IN1-49", "CX" },
            
            // IN2 fields
            { "IN2-1", "CX" }, { "IN2-3", "XCN" }, { "IN2-7", "XPN" }, { "IN2-9", "XPN" },
            { "IN2-22", "XPN" }, { "IN2-26", "CX" }, { "IN2-40", "XPN" }, { "IN2-49", "XPN" },
            { "IN2-50", "XTN" }, { "IN2-52", "XPN" }, { "IN2-53", "XTN" }, { "IN2-56", "XTN" },
            { "IN2-63", "XTN" }, { "IN2-64", "XTN" }, { "IN2-69", "XON" }, { "IN2-70", "XON" },
            { "IN2-71", "CWE" }, { "IN2-72", "CWE" },
            
            // IN3 fields
            { "IN3-2", "CX" }, { "IN3-3", "XCN" }, { "IN3-6", "TS" }, { "IN3-7", "TS" },
            { "IN3-8", "XCN" }, { "IN3-14", "XCN" }, { "IN3-15", "XTN" }, { "IN3-16", "XTN" },
            { "IN3-17", "CWE" }, { "IN3-18", "CWE" }, { "IN3-19", "XTN" }, { "IN3-21", "XCN" },
            { "IN3-25", "XCN" },
            
            // ACC fields
            { "ACC-1", "TS" }, { "ACC-2", "CWE" }, { "ACC-7", "XCN" }, { "ACC-11", "XAD" },
            
            // ORC fields
            { "ORC-2", "EI" }, { "ORC-3", "EI" }, { "ORC-4", "EI" }, { "ORC-9", "TS" },
            { "ORC-10", "XCN" }, { "ORC-11", "XCN" }, { "ORC-12", "XCN" }, { "ORC-13", "PL" },
            { "ORC-14", "XTN" }, { "ORC-15", "TS" }, { "ORC-16", "CWE" }, { "ORC-17", "CWE" },
            { "ORC-18", "CWE" }, { "ORC-19", "XCN" }, { "ORC-20", "CWE" }, { "ORC-21", "XON" },
            { "ORC-22", "XAD" }, { "ORC-23", "XTN" }, { "ORC-24", "XAD" }, { "ORC-27", "TS" },
            { "ORC-28", "CWE" }, { "ORC-29", "CWE" }, { "ORC-31", "CWE" }, { "ORC-33", "CX" },
            
            // OBR fields
            { "OBR-2", "EI" }, { "OBR-3", "EI" }, { "OBR-4", "CWE" }, { "OBR-6", "TS" },
            { "OBR-7", "TS" }, { "OBR-8", "TS" }, { "OBR-10", "XCN" }, { "OBR-12", "CWE" },
            { "OBR-14", "TS" }, { "OBR-16", "XCN" }, { "OBR-17", "XTN" }, { "OBR-22", "TS" },
            { "OBR-28", "XCN" }, { "OBR-32", "NDL" }, { "OBR-33", "NDL" }, { "OBR-34", "NDL" },
            { "OBR-35", "NDL" }, { "OBR-36", "TS" }, { "OBR-44", "CNE" }, { "OBR-45", "CNE" },
            { "OBR-46", "CWE" }, { "OBR-47", "CWE" }, { "OBR-50", "CWE" },
            
            // OBX fields
            { "OBX-3", "CWE" }, { "OBX-6", "CWE" }, { "OBX-8", "CWE" }, { "OBX-14", "TS" },
            { "OBX-15", "CWE" }, { "OBX-16", "XCN" }, { "OBX-17", "CWE" }, { "OBX-18", "EI" },
            { "OBX-19", "TS" }, { "OBX-21", "EI" }, { "OBX-23", "XON" }, { "OBX-24", "XAD" },
            { "OBX-25", "XCN" },
            
            // NTE fields
            { "NTE-2", "CWE" }, { "NTE-4", "CWE" }, { "NTE-5", "XCN" }, { "NTE-6", "TS" },
            
            // ROL fields
            { "ROL-1", "EI" }, { "ROL-3", "CWE" }, { "ROL-4", "XCN" }, { "ROL-5", "TS" },
            { "ROL-6", "TS" }, { "ROL-8", "CWE" }, { "ROL-9", "CWE" }, { "ROL-10", "CWE" },
            { "ROL-11", "XAD" }, { "ROL-12", "XTN" }, { "ROL-13", "PL" }, { "ROL-14", "XON" },
            
            // TXA fields
            { "TXA-2", "CWE" }, { "TXA-4", "TS" }, { "TXA-5", "XCN" }, { "TXA-6", "TS" },
            { "TXA-7", "TS" }, { "TXA-8", "TS" }, { "TXA-9", "XCN" }, { "TXA-10", "XCN" },
            { "TXA-11", "XCN" }, { "TXA-12", "EI" }, { "TXA-13", "EI" }, { "TXA-14", "EI" },
            { "TXA-15", "EI" }, { "TXA-22", "PPN" }, { "TXA-23", "XCN" },
            
            // RXA fields
            { "RXA-3", "TS" }, { "RXA-4", "TS" }, { "RXA-5", "CWE" }, { "RXA-7", "CWE" },
            { "RXA-8", "CWE" }, { "RXA-9", "CWE" }, { "RXA-10", "XCN" }, { "RXA-11", "LA2" },
            { "RXA-14", "CWE" }, { "RXA-17", "CWE" }, { "RXA-18", "CWE" }, { "RXA-19", "CWE" },
            { "RXA-22", "TS" }, { "RXA-24", "CWE" }, { "RXA-27", "PL" }, { "RXA-28", "XAD" },
            
            // RXE fields
            { "RXE-2", "CWE" }, { "RXE-5", "CWE" }, { "RXE-6", "CWE" }, { "RXE-7", "CWE" },
            { "RXE-8", "LA1" }, { "RXE-11", "CWE" }, { "RXE-13", "XCN" }, { "RXE-14", "XCN" },
            { "RXE-21", "CWE" }, { "RXE-24", "CWE" }, { "RXE-26", "CWE" }, { "RXE-27", "CWE" },
            { "RXE-28", "CWE" }, { "RXE-31", "CWE" }, { "RXE-32", "TS" }, { "RXE-34", "CWE" },
            
            // RXR fields
            { "RXR-1", "CWE" }, { "RXR-2", "CWE" }, { "RXR-3", "CWE" }, { "RXR-4", "CWE" },
            { "RXR-6", "CWE" },
            
            // SCH fields
            { "SCH-1", "EI" }, { "SCH-2", "EI" }, { "SCH-6", "CWE" }, { "SCH-7", "CWE" },
            { "SCH-8", "CWE" }, { "SCH-10", "CNE" }, { "SCH-12", "XCN" }, { "SCH-13", "XTN" },
            { "SCH-14", "XAD" }, { "SCH-15", "PL" }, { "SCH-16", "XCN" }, { "SCH-17", "XTN" },
            { "SCH-18", "XAD" }, { "SCH-19", "PL" }, { "SCH-20", "XCN" }, { "SCH-21", "XTN" },
            { "SCH-22", "PL" }, { "SCH-23", "EI" }, { "SCH-24", "EI" }, { "SCH-25", "CWE" },
            { "SCH-26", "EI" }, { "SCH-27", "EI" },
            
            // AIG/AIL/AIP/AIS fields  
            { "AIG-3", "CWE" }, { "AIG-4", "CWE" }, { "AIG-5", "CWE" }, { "AIG-7", "CNE" },
            { "AIG-8", "TS" }, { "AIG-12", "CNE" }, { "AIG-14", "CWE" },
            
            { "AIL-3", "PL" }, { "AIL-4", "CWE" }, { "AIL-5", "CWE" }, { "AIL-6", "TS" },
            { "AIL-10", "CNE" }, { "AIL-12", "CWE" },
            
            { "AIP-3", "XCN" }, { "AIP-4", "CWE" }, { "AIP-5", "CWE" }, { "AIP-6", "TS" },
            { "AIP-10", "CNE" }, { "AIP-12", "CWE" },
            
            { "AIS-3", "CWE" }, { "AIS-4", "TS" }, { "AIS-8", "CNE" }, { "AIS-10", "CWE" },
            { "AIS-11", "CWE" }, { "AIS-12", "CWE" },
            
            // MRG fields
            { "MRG-1", "CX" }, { "MRG-2", "CX" }, { "MRG-3", "CX" }, { "MRG-4", "CX" },
            { "MRG-5", "CX" }, { "MRG-6", "CX" }, { "MRG-7", "XPN" },
            
            // SPM fields
            { "SPM-2", "EIP" }, { "SPM-3", "EIP" }, { "SPM-4", "CWE" }, { "SPM-5", "CWE" },
            { "SPM-6", "CWE" }, { "SPM-7", "CWE" }, { "SPM-8", "CWE" }, { "SPM-9", "CWE" },
            { "SPM-10", "CWE" }, { "SPM-11", "CWE" }, { "SPM-14", "ST" }, { "SPM-15", "CWE" },
            { "SPM-16", "CWE" }, { "SPM-17", "DR" }, { "SPM-18", "TS" }, { "SPM-19", "TS" },
            { "SPM-21", "CWE" }, { "SPM-22", "CWE" }, { "SPM-23", "CWE" }, { "SPM-24", "CWE" },
            { "SPM-27", "CWE" }, { "SPM-28", "CWE" }, { "SPM-29", "CWE" }, { "SPM-30", "CX" },
            { "SPM-31", "CX" }, { "SPM-32", "EI" },
            
            // FT1 fields
            { "FT1-4", "DR" }, { "FT1-5", "TS" }, { "FT1-6", "CWE" }, { "FT1-7", "CWE" },
            { "FT1-13", "CWE" }, { "FT1-14", "CWE" }, { "FT1-16", "PL" }, { "FT1-19", "CWE" },
            { "FT1-20", "XCN" }, { "FT1-21", "XCN" }, { "FT1-23", "EI" }, { "FT1-24", "XCN" },
            { "FT1-25", "CNE" }, { "FT1-26", "CNE" }, { "FT1-27", "CWE" }, { "FT1-29", "CWE" },
            { "FT1-30", "CX" }, { "FT1-32", "XON" }, { "FT1-33", "XON" },
            
            // MSA fields
            { "MSA-6", "CWE" },
            
            // ERR fields
            { "ERR-3", "CWE" }, { "ERR-5", "CWE" }, { "ERR-12", "XTN" },
            
            // SFT fields  
            { "SFT-1", "XON" }, { "SFT-6", "TS" }
        };

        /// <summary>
        /// Gets the data type for a specific field key
        /// </summary>
        /// <param name="fieldKey">Field key in format "SEG-field"</param>
        /// <returns>Data type string if found, null otherwise</returns>
        public static string? GetDataTypeForField(string fieldKey)
        {
            // Returns null for keys not in the table. The lookup is case-sensitive, so "PID-5"
            // gives "XPN" but "pid-5" gives null.
            return FieldDataTypes.GetValueOrDefault(fieldKey);
        }

        /// <summary>
        /// Parses an HL7 message into a ParsedNode tree structure for display in the parse tree.
        /// </summary>
        /// <param name="rawMessage">Raw HL7 message to parse</param>
        /// <param name="showEmptyFields">Whether to show empty/null fields in the tree</param>
        /// <returns>Root ParsedNode containing the parsed message structure</returns>
        public static ParsedNode ParseToTree(string rawMessage, bool showEmptyFields = false)
        {
            // Nodes that are not fields carry FieldIndex 0: the root, each segment node, and the
            // additional-fields counter.
            ParsedNode root = new() { Display = "Message", Segment = "", FieldIndex = 0 };
            var enc = Hl7EncodingCharacters.FromMessage(rawMessage);
            // Segments are split on CR only, and "\r\r" leaves no empty segment. An LF following a
            // CR stays at the start of the next line and becomes part of its three-character name.
            var segments = rawMessage.Split('\r', StringSplitOptions.RemoveEmptyEntries);

            // Check if this is an MDM message (for OBX-5 non-truncation)
            bool isMdmMessage = IsMdmMessage(segments, enc);

            // First pass: count occurrences of each segment type
            var segmentCounts = new Dictionary<string, int>();
            foreach (var line in segments)
            {
                // All lines shorter than three characters are counted together under "SEG".
                string segmentName = line.Length >= 3 ? line[..3] : "SEG";
                segmentCounts[segmentName] = segmentCounts.GetValueOrDefault(segmentName, 0) + 1;
            }
            
            // Second pass: parse with proper numbering
            var segmentInstanceCounts = new Dictionary<string, int>();
            foreach (var line in segments)
            {
                string seg = line.Length >= 3 ? line[..3] : "SEG";
                
                // Track which instance of this segment type we're processing
                int instanceNumber = segmentInstanceCounts.GetValueOrDefault(seg, 0) + 1;
                // Instances are numbered from 1 in message order, separately for each segment
                // type.
                segmentInstanceCounts[seg] = instanceNumber;
                
                string segmentDescription = Hl7FieldNames.GetSegmentName(seg);
                
                // Create display name with proper numbering for multiple segments
                string displayName;
                // segmentCounts from the first pass holds every key this pass produces, because
                // both passes derive the name the same way. A type that occurs once gets no "(1)"
                // suffix. For example, two OBX lines give "OBX (1)" and "OBX (2)", while a single
                // PID gives "PID", each followed by " - description" when one is known.
                if (segmentCounts[seg] > 1)  // More than one segment of this type exists
                {
                    displayName = string.IsNullOrEmpty(segmentDescription) 
                        ? $"{seg} ({instanceNumber})" 
                        : $"{seg} ({instanceNumber}) - {segmentDescription}";
                }
                else
                {
                    displayName = string.IsNullOrEmpty(segmentDescription) 
                        ? seg 
                        : $"{seg} - {segmentDescription}";
                }
                
                ParsedNode segNode = new ParsedNode { Display = displayName, Segment = seg, FieldIndex = 0 };

                // Handle large segments
                if (line.Length > LargeSegmentThreshold)
                {
                    ParseLargeSegment(segNode, line, seg, enc, showEmptyFields);
                    root.Children.Add(segNode);
                    continue;
                }

                // fields: for MSH, respect the declared field-separator char (MSH-1)
                char realFs = '|';
                // The length check guards line[3]; a bare "MSH" line keeps '|'.
                if (seg == "MSH" && line.Length > 3) {
                    char c = line[3];
                    // HL7 2.x says MSH-1 must be ASCII 0x21–0x7E, but in the wild you
                    // sometimes see a Unicode line-art char there. Ignore those.
                    if (c >= '!' && c <= '~'
                     && c != '^'
                     && c != '~'
                     && c != '&')
                    {
                        // '^', '~' and '&' are refused as well, because splitting on a component,
                        // repetition or sub-component character would scramble the fields. A
                        // refused character leaves '|' in place. These are compared as literal
                        // characters, not against enc.
                        realFs = c;
                    }
                }
                // realFs is decided per line. Only an MSH line can change it, so every other
                // segment is split on '|'.
                string[] fields = line.Split(realFs);

                // Check value_type for OBX-5 truncation
                string? valueType = null;
                if (seg == "OBX" && fields.Length > 2)
                {
                    valueType = fields[2]; // OBX-2 is value type (0-based index 2 = OBX-2)
                }

                if (seg == "MSH")
                {
                    // MSH-1: the very first character on the line (the field separator itself)
                    segNode.Children.Add(new ParsedNode {
                        Display   = "MSH-1 " + Hl7FieldNames.GetFieldName("MSH", 1),
                        Segment   = "MSH",
                        FieldIndex= 1,
                        Value     = realFs.ToString()
                    });

                    // now shift everything down one slot
                    for (int display = 2; display <= fields.Length; display++) {
                        // MSH-1 is the separator itself and has no split piece of its own, so
                        // display number n maps to fields[n-1]. In "MSH|^~\&|APP", fields[1] is
                        // MSH-2 ("^~\&") and fields[2] is MSH-3 ("APP").
                        int parsedIndex = display - 1;   // → MSH-2 lives in fields[1], etc.
                        if (parsedIndex >= fields.Length) break;
                        foreach (var node in MakeFieldNodes(seg, display, fields[parsedIndex], enc, isMdmMessage, null, showEmptyFields))
                            segNode.Children.Add(node);
                    }
                }
                else
                {
                    for (int i = 1; i < fields.Length; i++)
                    {
                        string value = fields[i];

                        // Only OBX-5 receives the OBX-2 value type; every other field gets null
                        // here.
                        string? fieldValueType = seg == "OBX" && i == 5 ? valueType : null;
                        foreach (ParsedNode node in MakeFieldNodes(seg, i, value, enc, isMdmMessage, fieldValueType, showEmptyFields))
                            segNode.Children.Add(node);
                    }
                }

                root.Children.Add(segNode);
            }

            return root;
        }

        /// <summary>
        /// Parse a large segment by extracting only field boundaries without cloning the entire line.
        /// </summary>
        private static void ParseLargeSegment(ParsedNode segNode, string segLine, string segName, Hl7EncodingCharacters enc, bool showEmptyFields)
        {
            char fieldSep = enc.FieldSeparator;
            // This assumes a three-character name followed by one separator, so field 1 starts at
            // index 4.
            int segPrefixLen = segName.Length + 1; // e.g., "OBX|" = 4
            int pos = segPrefixLen;

            // Find field boundaries using IndexOf (avoids cloning entire segment)
            for (int fieldNum = 1; pos < segLine.Length && fieldNum <= 5; fieldNum++)
            {
                int sepIdx = segLine.IndexOf(fieldSep, pos);
                // With no further separator the field runs to the end of the line. pos then passes
                // the end, which stops the loop and skips the remaining-field count below.
                if (sepIdx == -1) sepIdx = segLine.Length;

                int fieldLen = sepIdx - pos;

                // For small fields, extract actual value
                // For any large field, show placeholder
                if (fieldLen < 1000)
                {
                    string fieldValue = segLine.Substring(pos, fieldLen);

                    // An empty field is added only when showEmptyFields is set. fieldNum still
                    // advances either way, so numbering stays aligned.
                    if (!string.IsNullOrEmpty(fieldValue) || showEmptyFields)
                    {
                        string fieldDesc = Hl7FieldNames.GetFieldName(segName, fieldNum);
                        // The type in this label comes from Hl7FieldNames, not from FieldDataTypes
                        // in this class.
                        string dataType = Hl7FieldNames.GetDataTypeForField($"{segName}-{fieldNum}");
                        string dataTypeSuffix = string.IsNullOrEmpty(dataType) ? "" : $" ({dataType})";

                        string display = $"{segName}-{fieldNum} {fieldDesc}{dataTypeSuffix}";
                        segNode.Children.Add(new ParsedNode
                        {
                            Display = display,
                            Segment = segName,
                            FieldIndex = fieldNum,
                            Value = fieldValue,
                            DataType = dataType
                        });
                    }
                }
                else
                {
                    // Large field - show size placeholder
                    double kb = fieldLen / 1024.0;
                    double mb = fieldLen / (1024.0 * 1024.0);
                    // Sizes count characters, not bytes. For example, 1,572,864 characters give
                    // "1.5 MB" and 600,000 give "586 KB".
                    string sizeStr = mb >= 1 ? $"{mb:F1} MB" : $"{kb:F0} KB";

                    string fieldDesc = Hl7FieldNames.GetFieldName(segName, fieldNum);
                    string display = $"{segName}-{fieldNum} {fieldDesc}";

                    // Check for embedded data without loading the whole field
                    bool hasEmbeddedData = false;
                    if (segName == "OBX" && fieldNum == 5)
                    {
                        // Check if this is truly Base64 encoded data in the 5th component
                        // Must be actual Base64, not just any data with components
                        hasEmbeddedData = HasBase64DataInLargeField(segLine, pos, fieldLen, enc.ComponentSeparator);
                    }

                    // Store the truncated value for display
                    string truncatedValue = $"[Embedded data: {sizeStr}]";

                    // Don't store the actual Base64 data at parse time - too much memory!
                    // We'll extract it when the user opens the file
                    ParsedNode fieldNode = new ParsedNode
                    {
                        Display = display,
                        Segment = segName,
                        FieldIndex = fieldNum,
                        Value = truncatedValue,
                        HasEmbeddedPdf = hasEmbeddedData,
                        Base64PdfData = null // Don't pre-extract Base64 data
                    };

                    // The node's Value holds only the placeholder. ExtractBase64FromRawMessage can
                    // pull the data from the raw message later.
                    segNode.Children.Add(fieldNode);
                }

                pos = sepIdx + 1;
            }

            // If there are more fields, show count instead of parsing them
            if (pos < segLine.Length)
            {
                // Count remaining fields
                int remainingFieldCount = 1;
                for (int i = pos; i < segLine.Length; i++)
                {
                    if (segLine[i] == fieldSep) remainingFieldCount++;
                }

                if (remainingFieldCount > 0)
                {
                    segNode.Children.Add(new ParsedNode
                    {
                        Display = $"[{remainingFieldCount} additional fields]",
                        Segment = segName,
                        FieldIndex = 0,
                        Value = null
                    });
                }
            }
        }

        /// <summary>
        /// Check if a field likely contains Base64 data without loading the entire field.
        /// </summary>
        private static bool HasBase64DataInLargeField(string segLine, int fieldStart, int fieldLength, char componentSeparator = '^')
        {
            // Look for the 5th component using IndexOf (avoids cloning entire field)
            int pos = fieldStart;
            int componentCount = 0;
            int fieldEnd = fieldStart + fieldLength;

            // Find components by searching for separators within the field bounds
            for (int i = fieldStart; i < fieldEnd && componentCount < 4; i++)
            {
                if (segLine[i] == componentSeparator)
                {
                    componentCount++;
                    pos = i + 1;
                }
            }
            
            // If we found 4 separators, we should be at the start of the 5th component (Base64 data)
            if (componentCount == 4 && pos < fieldEnd)
            {
                // Here component 5 is taken to the end of the field, even past later separators.
                // Only its first 100 characters are sampled.
                int componentLength = fieldEnd - pos;
                
                // Only consider it Base64 if it has reasonable length and looks like Base64
                if (componentLength > 50) // Base64 must be reasonably long
                {
                    // Sample check: do first 100 chars look like Base64?
                    return IsLikelyBase64AtPosition(segLine, pos, Math.Min(componentLength, 100));
                }
            }
            
            return false; // No Base64 data in large field
        }
        
        /// <summary>
        /// Extract Base64 data from a raw segment string without loading the full field.
        /// This is used when the user wants to open an embedded PDF.
        /// </summary>
        public static string? ExtractBase64FromRawMessage(string rawMessage)
        {
            var enc = Hl7EncodingCharacters.FromMessage(rawMessage);

            // Find OBX segments  
            var segments = rawMessage.Split('\r', StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var segLine in segments)
            {
                // Only the first OBX whose OBX-5 qualifies is returned; later OBX segments are not
                // examined.
                if (segLine.StartsWith($"OBX{enc.FieldSeparator}"))
                {
                    // Find the 5th field (OBX-5) - where Base64 data typically resides
                    int fieldStart = 0;
                    int fieldSeparatorCount = 0;
                    
                    for (int i = 0; i < segLine.Length; i++)
                    {
                        if (segLine[i] == enc.FieldSeparator)
                        {
                            fieldSeparatorCount++;
                            
                            // The fifth separator opens OBX-5 and the sixth closes it. In
                            // "OBX|1|ED|3|4|data|F", "data" sits between them.
                            if (fieldSeparatorCount == 5)
                            {
                                fieldStart = i + 1;
                            }
                            else if (fieldSeparatorCount == 6)
                            {
                                // Found field boundaries
                                int fieldLength = i - fieldStart;
                                
                                // Only process if this is a large field (>1KB)
                                if (fieldLength > 1000)
                                {
                                    // Only fields over 1000 characters are searched for Base64.
                                    var base64 = ExtractBase64FromLargeField(segLine, fieldStart, fieldLength, enc.ComponentSeparator);
                                    if (base64 != null)
                                    {
                                        return base64; // Found it, return immediately
                                    }
                                }
                                // Once OBX-5 is closed, this segment is finished whether or not
                                // Base64 was found.
                                break;
                            }
                        }
                    }
                    
                    // If we couldn't find a 6th field, check if the 5th field is the last one
                    if (fieldSeparatorCount == 5 && fieldStart > 0)
                    {
                        // This is reached only when the loop saw exactly five separators, meaning
                        // OBX-5 runs to the end of the line.
                        int fieldLength = segLine.Length - fieldStart;
                        if (fieldLength > 1000)
                        {
                            var base64 = ExtractBase64FromLargeField(segLine, fieldStart, fieldLength, enc.ComponentSeparator);
                            if (base64 != null)
                            {
                                return base64;
                            }
                        }
                    }
                }
            }
            
            return null; // No Base64 data found
        }
        
        /// <summary>
        /// Extract Base64 data from a large OBX-5 field without cloning the entire field.
        /// </summary>
        private static string? ExtractBase64FromLargeField(string segLine, int fieldStart, int fieldLength, char componentSeparator = '^')
        {
            // Use IndexOf to find components without cloning the entire field
            int componentStart = fieldStart;
            int componentCount = 0;
            int fieldEnd = fieldStart + fieldLength;
            
            // Find the 5th component using IndexOf
            for (int i = fieldStart; i < fieldEnd && componentCount < 4; i++)
            {
                if (segLine[i] == componentSeparator)
                {
                    componentCount++;
                    componentStart = i + 1;
                }
            }

            // If we found 4 separators, extract the 5th component (Base64 data)
            if (componentCount == 4 && componentStart < fieldEnd)
            {
                // Component 5 ends at the next component separator or at the end of the field. The
                // Base64 test samples only its first 100 characters.
                int componentEnd = fieldEnd;
                for (int i = componentStart; i < fieldEnd; i++)
                {
                    if (segLine[i] == componentSeparator)
                    {
                        componentEnd = i;
                        break;
                    }
                }
                
                int componentLength = componentEnd - componentStart;
                
                // Only extract if it has reasonable length for Base64
                if (componentLength > 50)
                {
                    // Quick check if it starts like Base64 (avoid validating entire string)
                    if (IsLikelyBase64AtPosition(segLine, componentStart, componentLength))
                    {
                        // Extract the Base64 substring directly
                        return segLine.Substring(componentStart, componentLength);
                    }
                }
            }
            
            return null; // Not Base64 data
        }

        private static List<ParsedNode> MakeFieldNodes(string seg, int fieldIndex, string value, Hl7EncodingCharacters enc, bool isMdmMessage = false, string? obxValueType = null, bool showEmptyFields = false)
        {
            List<ParsedNode> nodes = new List<ParsedNode>();

            // Skip empty fields (unless showEmptyFields is true)
            if (string.IsNullOrWhiteSpace(value) && !showEmptyFields)
                return nodes;

            // Store original value for data type processing
            string originalValue = value;

            // Apply truncation
            string truncatedValue = value;
            if (seg == "OBX" && fieldIndex == 5)
            {
                // OBX-5 is truncated whatever OBX-2 says. originalValue keeps the full text for
                // the embedded-data check.
                truncatedValue = TruncateBase64Data(value, enc);
            }

            // Simplified field labeling for better readability
            string fieldDesc = Hl7FieldNames.GetFieldName(seg, fieldIndex);
            string key = $"{seg}-{fieldIndex}";
            // The label takes its type from Hl7FieldNames. Component naming in CreateFieldNode
            // reads FieldDataTypes in this class instead.
            string dataType = Hl7FieldNames.GetDataTypeForField(key);
            
            // Show data type in field display
            var dataTypeSuffix = string.IsNullOrEmpty(dataType) ? "" : $" ({dataType})";
            
            // Simple field display: just field number with abbreviated description
            string label = string.Equals(fieldDesc, key, StringComparison.Ordinal)
                          ? key + dataTypeSuffix
                          : key + " " + fieldDesc + dataTypeSuffix;

            // Special handling for MSH-2: Non-HL7 compliant - treat as simple field with literal value
            if (seg == "MSH" && fieldIndex == 2)
            {
                // MSH-2 holds the encoding characters themselves, so it stays one node. Passing no
                // original value also skips the embedded-data check.
                ParsedNode fieldNode = CreateFieldNode(seg, fieldIndex, label, truncatedValue, enc, 0, null, null, dataType, showEmptyFields);
                nodes.Add(fieldNode);
                return nodes;
            }

            // Pass value type for OBX-5 when available
            string? dynamicDataType = seg == "OBX" && fieldIndex == 5 ? obxValueType : null;

            // Check for repetitions (indicated by repetition separator)
            var repetitions = truncatedValue?.Split(enc.RepetitionSeparator) ?? Array.Empty<string>();
            var originalRepetitions = originalValue?.Split(enc.RepetitionSeparator) ?? Array.Empty<string>();

            // If no repetitions found, treat as single field
            if (repetitions.Length <= 1)
            {
                // A value without a repetition separator becomes one node with repetition index 0.
                // This includes an empty value kept by showEmptyFields. Real repetitions are
                // numbered from 1.
                ParsedNode fieldNode = CreateFieldNode(seg, fieldIndex, label, truncatedValue ?? "", enc, 0, originalValue, dynamicDataType, dataType, showEmptyFields);
                nodes.Add(fieldNode);
            }
            else
            {
                // Handle repetitions: create a node for each repetition
                for (int i = 0; i < repetitions.Length; i++)
                {
                    // Each repetition is passed as its own original value, so the 50,000-character
                    // limit in CreateFieldNode applies per repetition.
                    if (!string.IsNullOrWhiteSpace(repetitions[i]) || showEmptyFields)
                    {
                        string repLabel = $"{label} ({i + 1})";
                        // Truncation can shorten a component that contained repetition separators,
                        // so the truncated and original splits may differ in length. Where the
                        // original has no piece at this index, the truncated piece stands in for
                        // it.
                        string repOriginalValue = i < originalRepetitions.Length ? originalRepetitions[i] : repetitions[i];
                        ParsedNode fieldNode = CreateFieldNode(seg, fieldIndex, repLabel, repetitions[i], enc, i + 1, repOriginalValue, dynamicDataType, dataType, showEmptyFields);
                        nodes.Add(fieldNode);
                    }
                }
            }

            return nodes;
        }

        private static ParsedNode CreateFieldNode(string seg, int fieldIndex, string label, string value, Hl7EncodingCharacters enc, int repetitionIndex = 0, string? originalValue = null, string? dynamicDataType = null, string? fieldDataType = null, bool showEmptyFields = false)
        {
            ParsedNode fieldNode = new ParsedNode { Display = label, Segment = seg, FieldIndex = fieldIndex, RepetitionIndex = repetitionIndex, Value = value, DataType = fieldDataType };
            
            // Check for embedded data
            bool hasEmbeddedData = false;
            var originalLength = originalValue?.Length ?? 0;
            var isLargeValue = originalLength > 50000;
            
            if (seg == "OBX" && fieldIndex == 5 && !string.IsNullOrEmpty(originalValue))
            {
                // Values over 50,000 characters are scanned in place instead of split, so every
                // component is not allocated. A large value flagged here is returned without
                // component children. A large value not flagged falls through and is split like
                // any other.
                if (isLargeValue)
                {
                    // For large values, check if the 5th component is Base64 without splitting
                    // More reliable than raw substring checks which can match inside Base64 data
                    if (HasBase64InNthComponent(originalValue, 5, enc.ComponentSeparator))
                    {
                        hasEmbeddedData = true;
                        fieldNode.HasEmbeddedPdf = true;
                    }
                    // If not in 5th component but the whole thing looks like Base64, mark as embedded
                    else if (!originalValue.Contains(enc.ComponentSeparator) && IsLikelyBase64(originalValue))
                    {
                        // A value with no component separator that samples as Base64 is treated as
                        // the embedded document itself.
                        hasEmbeddedData = true;
                        fieldNode.HasEmbeddedPdf = true;
                        // Don't pre-store Base64 data - extract it lazily when user opens PDF
                    }
                }
                else
                {
                    // For normal-sized fields, we need to check components
                    var components = originalValue.Split(enc.ComponentSeparator);
                    // Check if this is OBX-5 and contains Base64 data
                    if (components.Length >= 5 && IsLikelyBase64(components[4]))
                    {
                        // Component 5 (index 4) must sample as Base64. A field with two to four
                        // components is never flagged.
                        hasEmbeddedData = true;
                        fieldNode.HasEmbeddedPdf = true;
                    }
                    else if (components.Length == 1 && IsLikelyBase64(originalValue))
                    {
                        // Non-standard HL7 with single component containing Base64
                        hasEmbeddedData = true;
                        // A value with no component separator is checked as a whole.
                        fieldNode.HasEmbeddedPdf = true;
                    }
                }
            }
            
            // Check if this is MSH-2 before processing components
            bool isMSH2 = seg == "MSH" && fieldIndex == 2;

            // For large values, don't try to split into components - just show the truncated version
            if (isLargeValue && hasEmbeddedData)
            {
                // Don't pre-store Base64 data - extract it lazily when user opens PDF
                return fieldNode; // Return simple field without components
            }

            // Split into components if the field contains component separators (but not MSH-2 or large values)
            if (!isMSH2 && !string.IsNullOrEmpty(value) && value.Contains(enc.ComponentSeparator))
            {
                var truncatedComponents = value.Split(enc.ComponentSeparator);
                
                // Check for data type information for this field
                var key = $"{seg}-{fieldIndex}";
                // For OBX-5, the value type read from OBX-2 takes priority over the table, so the
                // components are named for that type. The field label keeps the type looked up in
                // MakeFieldNodes.
                var dataType = dynamicDataType ?? FieldDataTypes.GetValueOrDefault(key);
                // Some HL7 data types have a maximum number of components
                int maxComponents = dataType != null ? Hl7FieldNames.GetMaxComponentCount(dataType) ?? 25 : 25;
                
                // Components past maxComponents are left out of the tree. The limit is 25 when the
                // type is unknown or has no count. For example, 30 untyped components show only
                // the first 25.
                for (int componentIndex = 0; componentIndex < Math.Min(truncatedComponents.Length, maxComponents); componentIndex++)
                {
                    if (!string.IsNullOrWhiteSpace(truncatedComponents[componentIndex]) || showEmptyFields)
                    {
                        int componentNum = componentIndex + 1;
                        var componentDataType = dataType != null
                            ? Hl7FieldNames.GetComponentName(dataType, componentNum)
                            : null;

                        string componentLabel;

                        if (dataType != null)
                        {
                            // Include component name in the label
                            componentLabel = $"{seg}-{fieldIndex}.{componentNum} {componentDataType}";
                        }
                        else
                        {
                            // Simple component display: show component number only
                            componentLabel = $"{seg}-{fieldIndex}.{componentNum}";
                        }

                        ParsedNode componentNode = new ParsedNode { Display = componentLabel, Segment = seg, FieldIndex = fieldIndex, ComponentIndex = componentNum, RepetitionIndex = repetitionIndex, Value = truncatedComponents[componentIndex] };
                        
                        // Keep Base64 check but don't store the actual data
                        if (hasEmbeddedData && componentNum == 5)
                        {
                            // Only component 5 is flagged, matching where the check looked. A
                            // single-component value gets no component nodes at all.
                            componentNode.HasEmbeddedPdf = true;
                        }

                        // Check for sub-components within this component
                        if (truncatedComponents[componentIndex].Contains(enc.SubComponentSeparator))
                        {
                            var subComponents = truncatedComponents[componentIndex].Split(enc.SubComponentSeparator);
                            
                            for (int subComponentIndex = 0; subComponentIndex < subComponents.Length; subComponentIndex++)
                            {
                                if (!string.IsNullOrWhiteSpace(subComponents[subComponentIndex]) || showEmptyFields)
                                {
                                    int subComponentNum = subComponentIndex + 1;
                                    string subComponentLabel;

                                    // Try to get specific subcomponent name, fall back to generic format
                                    if (dataType != null)
                                    {
                                        var subComponentName = Hl7FieldNames.GetSubComponentName(dataType, componentNum, subComponentNum);
                                        subComponentLabel = $"{seg}-{fieldIndex}.{componentNum}.{subComponentNum} {subComponentName}";
                                    }
                                    else
                                    {
                                        subComponentLabel = $"{seg}-{fieldIndex}.{componentNum}.{subComponentNum}";
                                    }

                                    ParsedNode subComponentNode = new ParsedNode { Display = subComponentLabel, Segment = seg, FieldIndex = fieldIndex, ComponentIndex = componentNum, SubComponentIndex = subComponentNum, RepetitionIndex = repetitionIndex, Value = subComponents[subComponentIndex] };
                                    componentNode.Children.Add(subComponentNode);
                                }
                            }
                            
                            // If component has subcomponents, don't add component-level value
                            if (componentNode.Children.Count > 0)
                            {
                                // Same rule one level down: a component keeps its raw value when
                                // none of its sub-components produced a node.
                                componentNode.Value = null;
                            }
                        }

                        fieldNode.Children.Add(componentNode);
                    }
                }
                
                // If field has components, don't add field-level value
                if (fieldNode.Children.Count > 0)
                {
                    // If every component is blank and showEmptyFields is off, no child is added,
                    // so the field keeps its raw value (for example "^").
                    fieldNode.Value = null;
                }
            }
            // Check for subcomponents without components (still skip MSH-2)
            else if (!isMSH2 && !string.IsNullOrEmpty(value) && value.Contains(enc.SubComponentSeparator))
            {
                // Check for data type information for this field
                var key = $"{seg}-{fieldIndex}";
                var dataType = dynamicDataType ?? FieldDataTypes.GetValueOrDefault(key);

                var subComponents = value.Split(enc.SubComponentSeparator);
                for (int subComponentIndex = 0; subComponentIndex < subComponents.Length; subComponentIndex++)
                {
                    if (!string.IsNullOrWhiteSpace(subComponents[subComponentIndex]) || showEmptyFields)
                    {
                        int subComponentNum = subComponentIndex + 1;
                        string subComponentLabel;

                        // Try to get specific subcomponent name, fall back to generic format
                        if (dataType != null)
                        {
                            // For direct subcomponents, use index 1 as component number
                            var subComponentName = Hl7FieldNames.GetSubComponentName(dataType, 1, subComponentNum);
                            // A field with sub-components but no component separator is treated as
                            // component 1. For example, "a&b" yields .1.1 and .1.2.
                            subComponentLabel = $"{seg}-{fieldIndex}.1.{subComponentNum} {subComponentName}";
                        }
                        else
                        {
                            subComponentLabel = $"{seg}-{fieldIndex}.1.{subComponentNum}";
                        }

                        ParsedNode subComponentNode = new ParsedNode { Display = subComponentLabel, Segment = seg, FieldIndex = fieldIndex, ComponentIndex = 1, SubComponentIndex = subComponentNum, RepetitionIndex = repetitionIndex, Value = subComponents[subComponentIndex] };
                        fieldNode.Children.Add(subComponentNode);
                    }
                }
                
                // If field has subcomponents, don't add field-level value
                if (fieldNode.Children.Count > 0)
                {
                    fieldNode.Value = null;
                }
            }

            return fieldNode;
        }


        /// <summary>
        /// Extracts a specific field value from an HL7 message without creating a full tree
        /// More efficient than ParseToTree when only a specific field is needed
        /// </summary>
        public static string? ExtractFieldValue(string rawMessage, string segment, int fieldIndex, int componentIndex = 0, int subComponentIndex = 0)
        {
            if (fieldIndex <= 0)
                return null;

            // Find the specific segment line
            string? segmentLine = rawMessage.Split('\r', StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(s => s.StartsWith(segment + "|", StringComparison.Ordinal) ||
                                    (segment == "MSH" && s.StartsWith("MSH", StringComparison.Ordinal)));

            // Only the first matching line is used. For MSH, any line beginning "MSH" matches.
            // Other segments must begin with their name followed by '|'.
            if (segmentLine == null)
                return null;

            // Parse field separator for MSH segment
            char fieldSep = '|';
            if (segment == "MSH" && segmentLine.Length > 3)
            {
                // The character after "MSH" is taken as the separator as it stands, with no range
                // check. A bare "MSH" line keeps '|'.
                fieldSep = segmentLine[3];
            }

            var fields = segmentLine.Split(fieldSep);

            // Handle MSH special case where fields are shifted
            if (segment == "MSH")
            {
                if (fieldIndex == 1)
                    return fieldSep.ToString();
                
                // MSH-n is in fields[n-1] because MSH-1 is the separator itself.
                int actualIndex = fieldIndex - 1;
                if (fields.Length <= actualIndex)
                    return null;

                var fieldValue = fields[actualIndex];
                // Components and sub-components are split on '^' and '&', not on the message's
                // declared encoding characters.
                return ExtractComponent(fieldValue, componentIndex, subComponentIndex);
            }
            else
            {
                if (fields.Length <= fieldIndex)
                    return null;

                var fieldValue = fields[fieldIndex];
                return ExtractComponent(fieldValue, componentIndex, subComponentIndex);
            }
        }

        /// <summary>
        /// Extracts all values from a specific segment type across multiple segments
        /// Useful for getting OBX-8 from all OBX segments, etc.
        /// </summary>
        public static List<string> ExtractAllFieldValues(string rawMessage, string segment, int fieldIndex, int componentIndex = 0, int subComponentIndex = 0)
        {
            if (fieldIndex <= 0)
                return new List<string>();

            var lines = rawMessage.Split('\r', StringSplitOptions.RemoveEmptyEntries);
            // For MSH the list holds exactly one entry, which is null when the field is missing.
            if (segment == "MSH")
            {
                // MSH should only appear once per message
                return new List<string> { ExtractFieldValue(rawMessage, segment, fieldIndex, componentIndex, subComponentIndex)! };
            }

            // Matching and splitting use '|' only.
            var segmentLines = lines.Where(l => l.StartsWith(segment + "|", StringComparison.Ordinal));
            var values = new List<string>();

            foreach (var line in segmentLines)
            {
                var fields = line.Split('|');
                var extractedValue = ExtractComponent(fields.Length > fieldIndex ? fields[fieldIndex] : null, componentIndex, subComponentIndex);
                // An entry is null where a segment lacks the field or component. The ! only
                // silences the nullable warning.
                values.Add(extractedValue!);
            }

            return values;
        }

        /// <summary>
        /// Extracts component and subcomponent from a field value
        /// </summary>
        private static string? ExtractComponent(string? fieldValue, int componentIndex, int subComponentIndex = 0, 
            char componentSeparator = '^', char subComponentSeparator = '&')
        {
            if (fieldValue == null)
                return null;

            string? componentValue;
            
            // Indexes are 1-based, and 0 or less returns the whole field or component. For
            // example, "A^B&C^D" with component 2 and sub-component 2 gives "C", and component 4
            // gives null.
            if (componentIndex <= 0)
            {
                componentValue = fieldValue;
            }
            else
            {
                var components = fieldValue.Split(componentSeparator);
                componentValue = components.Length >= componentIndex ? components[componentIndex - 1] : null;
            }

            if (componentValue == null || subComponentIndex <= 0)
                return componentValue;

            var subComponents = componentValue.Split(subComponentSeparator);
            return subComponents.Length >= subComponentIndex ? subComponents[subComponentIndex - 1] : null;
        }

        /// <summary>
        /// Detect if this is an MDM message based on MSH-9 message structure.
        /// </summary>
        private static bool IsMdmMessage(string[] segments, Hl7EncodingCharacters enc)
        {
            // Find MSH segment and check MSH-9
            var mshSegment = segments.FirstOrDefault(s => s.StartsWith("MSH", StringComparison.Ordinal));
            if (mshSegment == null || mshSegment.Length < 4) return false;

            // This splits on enc.FieldSeparator, so fields[8] is MSH-9 because fields[1] holds
            // MSH-2. Only the leading "MDM" of the message type is checked, ignoring case.
            var fields = mshSegment.Split(enc.FieldSeparator);
            // MSH-9 is at index 8 because MSH-1 is the separator itself
            return fields.Length > 8 && fields[8].StartsWith("MDM", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Truncates Base64 data using HL7 encoding characters.
        /// </summary>
        private static string TruncateBase64Data(string value, Hl7EncodingCharacters enc)
        {
            if (string.IsNullOrEmpty(value)) return value;

            // For very large values, use a more efficient approach to avoid OutOfMemoryException
            if (value.Length > 50000)
            {
                return TruncateLargeBase64Data(value, enc.ComponentSeparator);
            }

            // For smaller values, use the original approach
            var components = value.Split(enc.ComponentSeparator);

            for (int i = 0; i < components.Length; i++)
            {
                var component = components[i];

                // Check if this component is Base64 encoded data
                if (IsLikelyBase64(component) && component.Length > 15)
                {
                    // For example, an 80-character component becomes 13 characters: its first 5,
                    // "..." and its last 5.
                    components[i] = component[..5] + "..." + component[^5..];
                }
            }

            // Joining with the same separator returns non-Base64 components exactly as they were.
            return string.Join(enc.ComponentSeparator.ToString(), components);
        }

        /// <summary>
        /// Truncates Base64 data in very large HL7 values by scanning for component separators to avoid OutOfMemoryException.
        /// </summary>
        private static string TruncateLargeBase64Data(string value, char componentSeparator)
        {
            // This builds a new string. For "x^" followed by 60,000 Base64 characters, the result
            // is "x^" plus 13 characters.
            var result = new System.Text.StringBuilder();
            
            int pos = 0;
            int componentIndex = 0;
            
            // The loop runs to value.Length inclusive so the last component, which has no trailing
            // separator, is also flushed. Each separator is written back before the next
            // component, so non-Base64 components come out unchanged.
            for (int index = 0; index <= value.Length; index++)
            {
                // A component ends at a separator or at the end of the value
                if (index != value.Length && value[index] != componentSeparator)
                    continue;
                
                int componentLength = index - pos;
                
                // Add separator if not first component
                if (componentIndex > 0)
                    result.Append(componentSeparator);
                
                // Check bounds before processing this component
                if (pos < 0 || pos + componentLength > value.Length)
                {
                    // Skip invalid component bounds
                    pos = index + 1;
                    componentIndex++;
                    continue;
                }
                
                // Check if this component is likely Base64 (use sampling instead of full validation)
                if (componentLength > 50 && IsLikelyBase64AtPosition(value, pos, componentLength))
                {
                    // Extract first 5 characters for truncated Base64
                    int prefixLength = Math.Min(5, componentLength);
                    // Spans append slices of the large value without creating substrings.
                    result.Append(value.AsSpan(pos, prefixLength));
                    result.Append("...");
                    
                    // Extract last 5 characters if component is long enough
                    if (componentLength > 10)
                    {
                        // These are the last five characters of the component, not of the whole
                        // value.
                        int suffixStart = pos + componentLength - 5;
                        if (suffixStart >= pos && suffixStart + 5 <= value.Length)
                        {
                            result.Append(value.AsSpan(suffixStart, 5));
                        }
                    }
                }
                else
                {
                    // Not Base64, append as-is
                    result.Append(value.AsSpan(pos, componentLength));
                }
                
                pos = index + 1;
                componentIndex++;
            }
            
            return result.ToString();
        }
        
        /// <summary>
        /// Check if a substring starting at a specific position looks like Base64 (for large components).
        /// </summary>
        private static bool IsLikelyBase64AtPosition(string value, int start, int length)
        {
            if (length < 50) return false;

            // Sample first 100 characters
            int sampleSize = Math.Min(length, 100);
            // More than 95% of the sample must be in the Base64 alphabet. That allows at most 4
            // other characters in a 100-character sample and at most 2 in a 50-character one.
            // Anything past the first 100 characters is never examined, and line breaks count as
            // non-Base64.
            int validCount = 0;

            for (int i = 0; i < sampleSize; i++)
            {
                // The caller must keep start plus the sample size inside value, or indexing
                // throws.
                char c = value[start + i];
                // Base64 alphabet: A-Z, a-z, 0-9, +, /, =
                if ((c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') ||
                    c == '+' || c == '/' || c == '=')
                {
                    validCount++;
                }
            }

            double ratio = (double)validCount / sampleSize;
            return ratio > 0.95; // 95% Base64 chars suggests it's Base64
        }
        
        /// <summary>
        /// Get the Nth component of a string that uses '^' as component separator.
        /// Returns the component value (1-indexed) without loading the entire string.
        /// </summary>
        private static string? GetNthComponent(string value, int componentNumber)
        {
            if (string.IsNullOrEmpty(value) || componentNumber < 1) return null;
            
            int currentComponent = 1;
            int start = 0;
            
            for (int i = 0; i < value.Length; i++)
            {
                // '^' is fixed here whatever the message declares. For example, with "a^b^",
                // component 3 gives "" and component 4 gives null.
                if (value[i] == '^')
                {
                    if (currentComponent == componentNumber)
                    {
                        // Found the component we're looking for
                        return start >= 0 && start <= i && i <= value.Length 
                            ? value.Substring(start, i - start) 
                            : null;
                    }
                    
                    currentComponent++;
                    start = i + 1;
                }
            }
            
            // Last component
            if (currentComponent == componentNumber && start >= 0 && start <= value.Length)
                return value.Substring(start);
            return null;
        }
        
        /// <summary>
        /// Check if a specific component (by number) contains Base64 data.
        /// More reliable than just checking if the string contains something that looks like Base64.
        /// </summary>
        private static bool HasBase64InNthComponent(string value, int componentNumber, char componentSeparator = '^')
        {
            if (string.IsNullOrEmpty(value) || componentNumber < 1) return false;
            
            int currentComponent = 1;
            int start = 0;
            
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == componentSeparator)
                {
                    // Component n begins after n-1 separators. The scan stops at its end, so later
                    // components are never read.
                    if (currentComponent == componentNumber)
                    {
                        // Found the component we're looking for
                        int componentLength = i - start;
                        
                        // Check if this component looks like Base64
                        if (componentLength > 50 && IsLikelyBase64AtPosition(value, start, componentLength))
                        {
                            return true;
                        }
                        return false;
                    }
                    
                    currentComponent++;
                    start = i + 1;
                }
            }
            
            // Last component
            if (currentComponent == componentNumber)
            {
                int componentLength = value.Length - start;
                // Reached when component n is the last one and runs to the end of value.
                return componentLength > 50 && IsLikelyBase64AtPosition(value, start, componentLength);
            }
            
            return false;
        }
        
        /// <summary>
        /// Check if a string looks like Base64 data (long string with high percentage of Base64 characters)
        /// </summary>
        private static bool IsLikelyBase64(string value)
        {
            // Same sampling rule as IsLikelyBase64AtPosition, applied from the start of the
            // string.
            if (string.IsNullOrEmpty(value) || value.Length < 50) return false;

            // Sample first few chars for efficiency
            int sampleSize = Math.Min(value.Length, 100);
            int validBase64Chars = 0;

            for (int i = 0; i < sampleSize; i++)
            {
                char c = value[i];
                // Base64 alphabet: A-Z, a-z, 0-9, +, /, =
                if ((c >= 'A' && c <= 'Z') ||
                    (c >= 'a' && c <= 'z') ||
                    (c >= '0' && c <= '9') ||
                    c == '+' || c == '/' || c == '=')
                {
                    validBase64Chars++;
                }
            }

            double ratio = (double)validBase64Chars / sampleSize;
            return ratio > 0.95; // 95% Base64 chars suggests it's Base64
        }
    }
}
