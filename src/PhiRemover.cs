using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelviRo
{
    /// <summary>
    /// Removes Protected Health Information (PHI) from HL7 messages by anonymizing
    /// patient-identifying fields with realistic but fake data.
    /// </summary>
    public static class PhiRemover
    {
        /// <summary>
        /// Defines which fields in each HL7 segment contain PHI that needs to be anonymized.
        /// Format: Dictionary of SegmentName -> List of (FieldIndex, FieldDescription)
        /// </summary>
        private static readonly Dictionary<string, List<(int FieldIndex, string FieldDescription)>> PhiFields = 
            new Dictionary<string, List<(int, string)>>(StringComparer.OrdinalIgnoreCase)
        {
            // Indices are HL7 field numbers. Once a segment is split on the field separator,
            // position 0 holds the segment name, so position n is field n. Every index listed here
            // needs a matching case in AnonymizeField, or that field falls through to
            // AnonymizeGeneric.
            ["PID"] = new List<(int, string)>
            {
                (3, "Patient ID/MRN"),
                (4, "Alternate Patient ID"),
                (5, "Patient Name"),
                (6, "Mother's Maiden Name"),
                (7, "Date of Birth"),
                (8, "Administrative Sex"),
                (9, "Patient Alias"),
                (11, "Patient Address"),
                (13, "Phone Number - Home"),
                (14, "Phone Number - Business"),
                (18, "Patient Account Number"),
                (19, "SSN"),
                (20, "Driver's License"),
                (21, "Mother's Identifier"),
                (23, "Birth Place")
            },
            ["NK1"] = new List<(int, string)>
            {
                (2, "Name"),
                (4, "Address"),
                (5, "Phone Number"),
                (6, "Business Phone"),
                (12, "Next of Kin SSN"),
                (30, "Contact Person Name"),
                (31, "Contact Phone"),
                (32, "Contact Address")
            },
            ["GT1"] = new List<(int, string)>
            {
                (3, "Guarantor Name"),
                (5, "Guarantor Address"),
                (6, "Guarantor Phone - Home"),
                (7, "Guarantor Phone - Business"),
                (8, "Guarantor Date of Birth"),
                (12, "Guarantor SSN"),
                (16, "Guarantor Employer Name"),
                (17, "Guarantor Employer Address"),
                (18, "Guarantor Employer Phone")
            },
            ["IN1"] = new List<(int, string)>
            {
                (16, "Name of Insured"),
                (18, "Insured's Date of Birth"),
                (19, "Insured's Address"),
                (36, "Policy Number"),
                (49, "Insured's ID Number")
            },
            ["IN2"] = new List<(int, string)>
            {
                (1, "Insured's Employee ID"),
                (2, "Insured's SSN"),
                (3, "Insured's Employer Name"),
                (6, "Medicare Health Ins Card Number"),
                (7, "Medicaid Case Name"),
                (8, "Medicaid Case Number"),
                (9, "Military Sponsor Name"),
                (25, "Payor ID"),
                (26, "Payor Subscriber ID"),
                (40, "Mother's Maiden Name"),
                (52, "Insured's Contact Phone"),
                (61, "Patient Member Number"),
                (63, "Phone Home"),
                (64, "Phone Work")
            },
            ["ORC"] = new List<(int, string)>
            {
                (12, "Ordering Provider")
            },
            ["OBR"] = new List<(int, string)>
            {
                (16, "Ordering Provider")
            },
            ["PV1"] = new List<(int, string)>
            {
                (7, "Attending Doctor"),
                (8, "Referring Doctor"),
                (9, "Consulting Doctor"),
                (17, "Admitting Doctor"),
                (19, "Visit Number"),
                (52, "Other Healthcare Provider")
            },
            ["PV2"] = new List<(int, string)>
            {
                (13, "Referral Source Code")
            },
            ["SCH"] = new List<(int, string)>
            {
                (12, "Placer Contact Person"),
                (13, "Placer Contact Phone"),
                (14, "Placer Contact Address"),
                (16, "Filler Contact Person"),
                (17, "Filler Contact Phone"),
                (18, "Filler Contact Address")
            }
        };

        /// <summary>
        /// Unseeded and shared by every method, so each run gives different fake values. The same
        /// real value appearing twice, even within one message, gets two unrelated replacements.
        /// </summary>
        private static readonly Random Random = new Random();

        // Sample data pools for generating fake but realistic names
        private static readonly string[] FirstNames = 
        {
            "NEO", "TRINITY", "MORPHEUS", "CYPHER", "TANK", "DOZER", "APOC", "SWITCH", "MOUSE", "NIOBE", "GHOST", "LINK", "ZEE", "SERAPH", "SATI", "MEROVINGIAN", // Matrix characters
            "LUKE", "LEIA", "HAN", "ANAKIN", "PADME", "OBIWAN", "YODA", "MACE", "AHSOKA", "REY", "FINN", "POE", "DIN", "GROGU", "BOBA", "LANDO" // Star Wars characters
        };

        private static readonly string[] LastNames =
        {
            "ANDERSON", "SMITH", "JONES", "BROWN", "JOHNSON", "THOMPSON", "JACKSON", "WILLIAMS", "REYNOLDS", // Matrix surnames
            "SKYWALKER", "SOLO", "ORGANA", "KENOBI", "FETT", "CALRISSIAN", "PALPATINE", "WINDU", "DAMERON", "TANO", "DJARIN", "MAUL" // Star Wars surnames
        };

        private static readonly string[] MiddleNames =
        {
            "A", "B", "C", "D", "E", "J", "M", "R", "L", "S", "N", "T", "K", "W"
        };

        private static readonly string[] StreetNames =
        {
            "NEBUCHADNEZZAR", "ZION", "MEGA CITY", "ORACLE", "CONSTRUCT", "MATRIX",
            "TATOOINE", "ENDOR", "HOTH", "DAGOBAH", "NABOO", "CORUSCANT", "BESPIN", "JAKKU", "MUSTAFAR", "KAMINO"
        };

        private static readonly string[] StreetTypes =
        {
            "ST", "AVE", "DR", "LN", "BLVD", "RD", "CT", "WAY"
        };

        private static readonly string[] Cities =
        {
            "ZION", "MEGA CITY", "MOS EISLEY", "THEED", "CLOUD CITY", "CORUSCANT", "ANCHORHEAD", "CANTO BIGHT"
        };

        private static readonly string[] States = 
        {
            "CA", "TX", "NY", "FL", "IL", "PA", "OH", "GA", "NC", "MI"
        };

        /// <summary>
        /// Anonymizes PHI in an HL7 message by replacing patient-identifying fields with fake data.
        /// </summary>
        /// <param name="rawMessage">The raw HL7 message to process.</param>
        /// <returns>The message with PHI anonymized.</returns>
        public static string RemovePhi(string rawMessage)
        {
            // Null or empty input is returned as it is.
            if (string.IsNullOrEmpty(rawMessage))
            {
                return rawMessage;
            }

            // Get encoding characters from the message
            var enc = Hl7EncodingCharacters.FromMessage(rawMessage);

            // Split into segments by CR LF, carriage return or line feed
            var segments = rawMessage.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var result = new StringBuilder();

            for (int segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
            {
                var segment = segments[segmentIndex];
                
                // Segments shorter than three characters, including empty ones, are copied as they
                // are.
                if (string.IsNullOrEmpty(segment) || segment.Length < 3)
                {
                    result.Append(segment);
                }
                else
                {
                    // Segments are matched by their first three characters, upper-cased. The table
                    // lookup also ignores case.
                    var segmentName = segment.Substring(0, 3).ToUpperInvariant();
                    
                    // Check if this segment type has PHI fields to anonymize
                    if (PhiFields.TryGetValue(segmentName, out var fieldsToAnonymize))
                    {
                        result.Append(AnonymizeSegment(segment, segmentName, fieldsToAnonymize, enc));
                    }
                    else
                    {
                        result.Append(segment);
                    }
                }

                // Add segment separator if not the last segment
                if (segmentIndex < segments.Length - 1)
                {
                    result.Append('\r');
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Anonymizes PHI fields within a single segment.
        /// </summary>
        private static string AnonymizeSegment(string line, string segmentName, 
            List<(int FieldIndex, string FieldDescription)> fieldsToAnonymize, Hl7EncodingCharacters enc)
        {
            // Split by field separator
            var fields = line.Split(enc.FieldSeparator);
            // Only indices matter here; the descriptions serve as labels in the table.
            var fieldIndicesToAnonymize = new HashSet<int>(fieldsToAnonymize.Select(f => f.FieldIndex));
            
            for (int i = 0; i < fields.Length; i++)
            {
                // Empty fields stay empty, so an absent value never gains fake data.
                if (fieldIndicesToAnonymize.Contains(i) && !string.IsNullOrEmpty(fields[i]))
                {
                    fields[i] = AnonymizeField(fields[i], segmentName, i, enc);
                }
            }

            // The field count is unchanged, so fields after an anonymized one keep their
            // positions.
            return string.Join(enc.FieldSeparator.ToString(), fields);
        }

        /// <summary>
        /// Anonymizes a single field value based on the segment and field type.
        /// </summary>
        private static string AnonymizeField(string value, string segment, int fieldIndex, Hl7EncodingCharacters enc)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var segUpper = segment.ToUpperInvariant();

            // Handle repeated fields
            if (value.Contains(enc.RepetitionSeparator))
            {
                var repetitions = value.Split(enc.RepetitionSeparator);
                for (int i = 0; i < repetitions.Length; i++)
                {
                    if (!string.IsNullOrEmpty(repetitions[i]))
                    {
                        repetitions[i] = AnonymizeField(repetitions[i], segment, fieldIndex, enc);
                    }
                }
                return string.Join(enc.RepetitionSeparator.ToString(), repetitions);
            }

            // Handle specific field types with context-aware anonymization
            // PID fields
            if (segUpper == "PID")
            {
                switch (fieldIndex)
                {
                    case 3: // Patient ID/MRN
                    case 4: // Alternate Patient ID
                        return AnonymizeMrn(value, enc);
                    case 5: // Patient Name
                    case 6: // Mother's Maiden Name
                    case 9: // Patient Alias
                        return AnonymizePatientName(value, enc);
                    case 7: // Date of Birth
                        return AnonymizeDate(value);
                    case 8: // Administrative Sex
                        return AnonymizeSex(value);
                    case 11: // Patient Address
                        return GenerateFakeAddress(value, enc);
                    case 13: // Phone Number - Home
                    case 14: // Phone Number - Business
                        return AnonymizePhone(value, enc);
                    case 18: // Patient Account Number
                        return AnonymizeAccountNumber(value, enc);
                    case 19: // SSN
                        return AnonymizeSsn(value);
                    case 20: // Driver's License
                        return AnonymizeDriversLicense(value, enc);
                    case 21: // Mother's Identifier
                        return AnonymizeMrn(value, enc);
                    case 23: // Birth Place
                        return AnonymizeBirthPlace(value, enc);
                }
            }

            // NK1 fields
            if (segUpper == "NK1")
            {
                switch (fieldIndex)
                {
                    case 2: // Name
                    case 30: // Contact Person Name
                        return AnonymizePatientName(value, enc);
                    case 4: // Address
                    case 32: // Contact Address
                        return GenerateFakeAddress(value, enc);
                    case 5: // Phone Number
                    case 6: // Business Phone
                    case 31: // Contact Phone
                        return AnonymizePhone(value, enc);
                    case 12: // Next of Kin SSN
                        return AnonymizeSsn(value);
                }
            }

            // GT1 fields
            if (segUpper == "GT1")
            {
                switch (fieldIndex)
                {
                    case 3: // Guarantor Name
                        return AnonymizePatientName(value, enc);
                    case 5: // Guarantor Address
                    case 17: // Guarantor Employer Address
                        return GenerateFakeAddress(value, enc);
                    case 6: // Guarantor Phone - Home
                    case 7: // Guarantor Phone - Business
                    case 18: // Guarantor Employer Phone
                        return AnonymizePhone(value, enc);
                    case 8: // Guarantor Date of Birth
                        return AnonymizeDate(value);
                    case 12: // Guarantor SSN
                        return AnonymizeSsn(value);
                    case 16: // Guarantor Employer Name - keep generic, replace with sci-fi companies
                        // The whole field, including any components, becomes one company name from
                        // this list.
                        var scifiCompanies = new[] { "METACORTEX", "ZION DEFENSE", "GALACTIC EMPIRE", "REBEL ALLIANCE", "TRADE FEDERATION", "FIRST ORDER" };
                        return scifiCompanies[Random.Next(scifiCompanies.Length)];
                }
            }

            // IN1 fields
            if (segUpper == "IN1")
            {
                switch (fieldIndex)
                {
                    case 16: // Name of Insured
                        return AnonymizePatientName(value, enc);
                    case 18: // Insured's Date of Birth
                        return AnonymizeDate(value);
                    case 19: // Insured's Address
                        return GenerateFakeAddress(value, enc);
                    case 36: // Policy Number
                    case 49: // Insured's ID Number
                        return AnonymizeIdValue(value);
                }
            }

            // IN2 fields
            if (segUpper == "IN2")
            {
                switch (fieldIndex)
                {
                    case 2: // Insured's SSN
                        return AnonymizeSsn(value);
                    case 3: // Insured's Employer Name
                    case 7: // Medicaid Case Name
                    case 9: // Military Sponsor Name
                    case 40: // Mother's Maiden Name
                        return AnonymizePatientName(value, enc);
                    case 1: // Insured's Employee ID
                    case 6: // Medicare Health Ins Card Number
                    case 8: // Medicaid Case Number
                    case 25: // Payor ID
                    case 26: // Payor Subscriber ID
                    case 61: // Patient Member Number
                        return AnonymizeIdValue(value);
                    case 52: // Insured's Contact Phone
                    case 63: // Phone Home
                    case 64: // Phone Work
                        return AnonymizePhone(value, enc);
                }
            }

            // Doctor/Provider fields - anonymize doctor names
            if ((segUpper == "ORC" && fieldIndex == 12) || (segUpper == "OBR" && fieldIndex == 16))
            {
                return AnonymizeDoctorName(value, enc); // Ordering Provider
            }

            if (segUpper == "PV1")
            {
                switch (fieldIndex)
                {
                    case 7: // Attending Doctor
                    case 8: // Referring Doctor
                    case 9: // Consulting Doctor
                    case 17: // Admitting Doctor
                    case 52: // Other Healthcare Provider
                        return AnonymizeDoctorName(value, enc);
                    case 19: // Visit Number
                        return AnonymizeAccountNumber(value, enc);
                }
            }

            // SCH fields (Scheduling Activity Information)
            if (segUpper == "SCH")
            {
                switch (fieldIndex)
                {
                    case 12: // Placer Contact Person
                    case 16: // Filler Contact Person
                        return AnonymizePatientName(value, enc);
                    case 13: // Placer Contact Phone
                    case 17: // Filler Contact Phone
                        return AnonymizePhone(value, enc);
                    case 14: // Placer Contact Address
                    case 18: // Filler Contact Address
                        return GenerateFakeAddress(value, enc);
                }
            }

            // For other fields, use generic anonymization
            return AnonymizeGeneric(value, enc);
        }

        /// <summary>
        /// Anonymizes a patient name while preserving structure (Last^First^Middle).
        /// </summary>
        private static string AnonymizePatientName(string value, Hl7EncodingCharacters enc)
        {
            // HL7 Person Name: Family^Given^Middle^Suffix^Prefix
            if (!value.Contains(enc.ComponentSeparator))
            {
                // Simple name, replace entirely while preserving case pattern
                return MatchCase(LastNames[Random.Next(LastNames.Length)], value);
            }

            var components = value.Split(enc.ComponentSeparator);
            for (int i = 0; i < components.Length; i++)
            {
                // Empty components are skipped, so their separators and positions survive the
                // join.
                if (string.IsNullOrEmpty(components[i])) continue;
                
                switch (i)
                {
                    case 0: // Family name (last)
                        string newLast = LastNames[Random.Next(LastNames.Length)];
                        components[i] = MatchCase(newLast, components[i]);
                        break;
                    case 1: // Given name (first)
                        string newFirst = FirstNames[Random.Next(FirstNames.Length)];
                        components[i] = MatchCase(newFirst, components[i]);
                        break;
                    case 2: // Middle name
                        // Middle could be initial or full name
                        if (components[i].Length == 1)
                        {
                            components[i] = MiddleNames[Random.Next(MiddleNames.Length)];
                        }
                        else
                        {
                            components[i] = MatchCase(FirstNames[Random.Next(FirstNames.Length)], components[i]);
                        }
                        break;
                    // Components 3 and later are left exactly as received.
                    case 3: // Suffix (Jr, Sr, III, etc.) - keep as is
                    case 4: // Prefix (Dr, Mr, etc.) - keep as is
                    case 5: // Degree
                    case 6: // Name type
                    case 7: // Name representation
                        break;
                }
            }
            return string.Join(enc.ComponentSeparator.ToString(), components);
        }

        /// <summary>
        /// Matches the case pattern of the replacement to the original.
        /// </summary>
        private static string MatchCase(string replacement, string original)
        {
            // Pool values are all uppercase, so every branch below starts from uppercase text.
            if (string.IsNullOrEmpty(original) || string.IsNullOrEmpty(replacement))
                return replacement;
                
            // Check if original is all uppercase (ignoring non-letter chars)
            if (original.All(c => !char.IsLetter(c) || char.IsUpper(c)))
            {
                return replacement.ToUpperInvariant();
            }
            // Check if original is all lowercase (ignoring non-letter chars)
            if (original.All(c => !char.IsLetter(c) || char.IsLower(c)))
            {
                return replacement.ToLowerInvariant();
            }
            // Title case - first letter upper, rest lower
            if (original.Length > 0 && char.IsUpper(original[0]))
            {
                return char.ToUpperInvariant(replacement[0]) + 
                       (replacement.Length > 1 ? replacement.Substring(1).ToLowerInvariant() : "");
            }
            // Reached for mixed case that doesn't start with an uppercase letter, e.g. "mcKay".
            // The replacement is returned as the pool gives it, in uppercase.
            return replacement;
        }

        /// <summary>
        /// Anonymizes a Medical Record Number.
        /// </summary>
        private static string AnonymizeMrn(string value, Hl7EncodingCharacters enc)
        {
            // An MRN without components has every digit and letter replaced in place.
            if (!value.Contains(enc.ComponentSeparator))
            {
                return AnonymizeIdValue(value);
            }

            var components = value.Split(enc.ComponentSeparator);
            for (int i = 0; i < components.Length; i++)
            {
                if (string.IsNullOrEmpty(components[i])) continue;
                
                // Only the ID and check digit change. Component 2 and later, such as the assigning
                // authority, are kept.
                switch (i)
                {
                    case 0: // ID value
                        components[i] = AnonymizeIdValue(components[i]);
                        break;
                    case 1: // Check digit
                        // Regenerate check digit (just random for anonymization purposes)
                        components[i] = ReplaceDigitsInString(components[i]);
                        break;
                    // Keep case codes and authorities as is
                }
            }
            return string.Join(enc.ComponentSeparator.ToString(), components);
        }

        /// <summary>
        /// Anonymizes an ID value by replacing digits with random digits.
        /// </summary>
        private static string AnonymizeIdValue(string value)
        {
            // Length and punctuation are kept. Each digit becomes a random digit and each letter a
            // random uppercase letter, so "ab-123" may become "QX-907".
            if (string.IsNullOrEmpty(value)) return value;
            
            var result = new StringBuilder();
            foreach (char c in value)
            {
                if (char.IsDigit(c))
                {
                    result.Append(Random.Next(0, 10));
                }
                else if (char.IsLetter(c))
                {
                    result.Append((char)(65 + Random.Next(0, 26))); // Random uppercase letter
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Anonymizes account number.
        /// </summary>
        private static string AnonymizeAccountNumber(string value, Hl7EncodingCharacters enc)
        {
            // The output is all digits with length min(original, 10). For example, a 12-character
            // account becomes 10 digits, and its letters and punctuation are dropped.
            if (!value.Contains(enc.ComponentSeparator))
            {
                return GenerateFakeId(value.Length > 0 ? Math.Min(value.Length, 10) : 8);
            }

            var components = value.Split(enc.ComponentSeparator);
            // Only the first component is replaced. The rest, such as the assigning authority, are
            // kept.
            if (components.Length > 0 && !string.IsNullOrEmpty(components[0]))
            {
                components[0] = GenerateFakeId(Math.Min(components[0].Length, 10));
            }
            return string.Join(enc.ComponentSeparator.ToString(), components);
        }

        /// <summary>
        /// Anonymizes administrative sex (swaps M/F, otherwise picks one at random).
        /// </summary>
        private static string AnonymizeSex(string value)
        {
            // Sex values should remain valid: M, F, U, O, A, T, N
            var upper = value.ToUpperInvariant().Trim();
            if (upper == "M" || upper == "MALE") return "F";
            if (upper == "F" || upper == "FEMALE") return "M";
            // For other values, randomly pick F or M
            return Random.Next(2) != 0 ? "F" : "M";
        }

        /// <summary>
        /// Anonymizes SSN while keeping format.
        /// </summary>
        private static string AnonymizeSsn(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            
            // SSN might be in format XXX-XX-XXXX or without dashes
            // Use helper method for digit replacement
            if (value.Contains('^'))
            {
                var components = value.Split('^');
                if (components.Length > 0 && !string.IsNullOrEmpty(components[0]))
                {
                    components[0] = ReplaceDigitsInString(components[0]);
                }
                return string.Join("^", components);
            }
            
            return ReplaceDigitsInString(value);
        }

        /// <summary>
        /// Anonymizes driver's license.
        /// </summary>
        private static string AnonymizeDriversLicense(string value, Hl7EncodingCharacters enc)
        {
            if (string.IsNullOrEmpty(value)) return value;
            
            if (!value.Contains(enc.ComponentSeparator))
            {
                return AnonymizeIdValue(value);
            }

            var components = value.Split(enc.ComponentSeparator);
            for (int i=0; i < components.Length; i++)
            {
                if (string.IsNullOrEmpty(components[i])) continue;
                // Component 0 (the number) and component 2 (the date) change. Component 1 and
                // anything past 2 are kept.
                switch (i)
                {
                    case 0: // License number
                        components[i] = AnonymizeIdValue(components[i]);
                        break;
                    case 2: // Expiration date
                        components[i] = AnonymizeDate(components[i]);
                        break;
                    // State (index 1) - keep as is
                }
            }
            return string.Join(enc.ComponentSeparator.ToString(), components);
        }

        /// <summary>
        /// Anonymizes birth place.
        /// </summary>
        private static string AnonymizeBirthPlace(string value, Hl7EncodingCharacters enc)
        {
            if (string.IsNullOrEmpty(value)) return value;
            
            // Birth place is typically an address XAD
            if (value.Contains(enc.ComponentSeparator))
            {
                var components = value.Split(enc.ComponentSeparator);
                for (int i=0; i < components.Length; i++)
                {
                    if (string.IsNullOrEmpty(components[i])) continue;
                    switch (i)
                    {
                        case 0: // City
                            components[i] = MatchCase(Cities[Random.Next(Cities.Length)], components[i]);
                            break;
                        case 1: // State
                            // A two-character state becomes an uppercase code from States. A
                            // longer value gets a code in matching case, e.g. "Texas" may become
                            // "Ny".
                            if (components[i].Length == 2)
                            {
                                components[i] = States[Random.Next(States.Length)];
                            }
                            else
                            {
                                components[i] = MatchCase(States[Random.Next(States.Length)], components[i]);
                            }
                            break;
                        case 2:
                            // Continue moves to the next component, so component 2 and later stay
                            // unchanged.
                            continue;
                    }
                }
                return string.Join(enc.ComponentSeparator.ToString(), components);
            }
            
            // Simple text format - might be "City, State"
            if (value.Contains(','))
            {
                var parts = value.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    var trimmed = parts[i].Trim();
                    if (!string.IsNullOrEmpty(trimmed))
                    {
                        if (i == 0)
                        {
                            var replacement = MatchCase(Cities[Random.Next(Cities.Length)], trimmed);
                            // Replace keeps the whitespace around the trimmed text, so ", CA"
                            // keeps its leading space.
                            parts[i] = parts[i].Replace(trimmed, replacement);
                        }
                        else if (i == 1 && trimmed.Length <= 2)
                        {
                            parts[i] = parts[i].Replace(trimmed, States[Random.Next(States.Length)]);
                        }
                        else
                        {
                            var replacement = MatchCase(Cities[Random.Next(Cities.Length)], trimmed);
                            parts[i] = parts[i].Replace(trimmed, replacement);
                        }
                    }
                }
                // The parts are rejoined with commas, so their count is unchanged.
                return string.Join(",", parts);
            }
            
            // Simple replacement - use a city but preserve case
            return MatchCase(Cities[Random.Next(Cities.Length)], value);
        }

        /// <summary>
        /// Generates a fake address.
        /// </summary>
        private static string GenerateFakeAddress(string value, Hl7EncodingCharacters enc)
        {
            // An address without components is treated as street text only.
            if (!value.Contains(enc.ComponentSeparator))
            {
                // Simple address text - preserve case style
                return GenerateFakeStreetAddress(value);
            }

            // HL7 XAD data type: Street^Other Designation^City^State^Zip^Country
            var components = value.Split(enc.ComponentSeparator);
            for (int i = 0; i < components.Length; i++)
            {
                if (string.IsNullOrEmpty(components[i])) continue;
                
                // Components 5 to 7 and 10 and later, such as country and address type, are kept.
                switch (i)
                {
                    case 0: // Street address
                        components[i] = GenerateFakeStreetAddress(components[i]);
                        break;
                    case 1: // Other designation (Apt, Suite, etc.)
                        // Designations mentioning APT, SUITE or UNIT become "APT n" with n in
                        // 1..998. Others only have their digits replaced.
                        if (components[i].ToUpperInvariant().Contains("APT") || 
                            components[i].ToUpperInvariant().Contains("SUITE") ||
                            components[i].ToUpperInvariant().Contains("UNIT"))
                        {
                            components[i] = "APT " + Random.Next(1, 999);
                        }
                        else
                        {
                            components[i] = ReplaceDigitsInString(components[i]);
                        }
                        break;
                    case 2: // City
                        components[i] = MatchCase(Cities[Random.Next(Cities.Length)], components[i]);
                        break;
                    case 3: // State
                        // Same state rule as in AnonymizeBirthPlace.
                        if (components[i].Length == 2)
                        {
                            components[i] = States[Random.Next(States.Length)];
                        }
                        else
                        {
                            components[i] = MatchCase(States[Random.Next(States.Length)], components[i]);
                        }
                        break;
                    case 4: // Zip/Postal code
                        // The postal code keeps its length and any letters or dashes; only digits
                        // change.
                        components[i] = ReplaceDigitsInString(components[i]);
                        break;
                    case 8: // County
                        // A county made only of digits keeps its shape; any other county becomes a
                        // city name.
                        if (components[i].All(char.IsDigit))
                        {
                            // Numeric code, replace digits
                            components[i] = ReplaceDigitsInString(components[i]);
                        }
                        else
                        {
                            components[i] = MatchCase(Cities[Random.Next(Cities.Length)], components[i]);
                        }
                        break;
                    case 9: // Other geographic designation
                        components[i] = ReplaceDigitsInString(components[i]);
                        break;
                }
            }
            return string.Join(enc.ComponentSeparator.ToString(), components);
        }

        /// <summary>
        /// Generates a fake street address with a new street number, name and type.
        /// </summary>
        private static string GenerateFakeStreetAddress(string original)
        {
            if (string.IsNullOrEmpty(original)) return original;
            
            // The upper bound is exclusive, so the street number is 100..9998.
            int streetNumber = Random.Next(100, 9999);
            var streetName = StreetNames[Random.Next(StreetNames.Length)];
            var streetType = StreetTypes[Random.Next(StreetTypes.Length)];
            
            // If original has a number, use a new number; otherwise create one
            bool hasNumber = original.Any(char.IsDigit);
            // Splits on spaces only; tabs and other whitespace stay inside words.
            var parts = original.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            
            // Any original of two or more words becomes a full street like "4521 NABOO LN", always
            // uppercase.
            if (hasNumber && parts.Length >= 2)
            {
                return $"{streetNumber} {streetName} {streetType}";
            }
            
            // Otherwise just replace with the full fake address
            if (parts.Length == 1)
            {
                return streetName;
            }
            
            return $"{streetNumber} {streetName} {streetType}";
        }

        /// <summary>
        /// Anonymizes doctor name while preserving format.
        /// </summary>
        private static string AnonymizeDoctorName(string value, Hl7EncodingCharacters enc)
        {
            // Doctor name might be XCN format: ID^Last^First^...^^^Degree
            if (!value.Contains(enc.ComponentSeparator))
            {
                // A name without components becomes "DR" plus a family name with no space, e.g.
                // "DRSOLO".
                return "DR" + LastNames[Random.Next(LastNames.Length)];
            }

            var components = value.Split(enc.ComponentSeparator);
            var result = new string[components.Length];
            
            for (int i = 0; i < components.Length; i++)
            {
                if (string.IsNullOrEmpty(components[i]))
                {
                    result[i] = "";
                    continue;
                }
                
                // Replacements are uppercase with no case matching. Components 4 and later, such
                // as suffix, prefix and degree, are kept.
                switch (i)
                {
                    case 0: // ID
                        // The length is min(original, 8) and the output is digits only. For
                        // example, a 10-character ID becomes 8 digits.
                        result[i] = GenerateFakeId(components[i].Length > 0 ? Math.Min(components[i].Length, 8) : 6);
                        break;
                    case 1: // Last name
                        result[i] = LastNames[Random.Next(LastNames.Length)];
                        break;
                    case 2: // First name
                        result[i] = FirstNames[Random.Next(FirstNames.Length)];
                        break;
                    case 3: // Middle name
                        // The middle component always gets a single initial, whatever its original
                        // length.
                        result[i] = MiddleNames[Random.Next(MiddleNames.Length)];
                        break;
                    default:
                        result[i] = components[i];
                        break;
                }
            }
            
            return string.Join(enc.ComponentSeparator.ToString(), result);
        }

        /// <summary>
        /// Generates a fake numeric ID (up to max 15 digits for HL7 integer fields).
        /// </summary>
        private static string GenerateFakeId(int length)
        {
            // HL7 integer fields (SAD.2) have max length of 15
            length = Math.Max(1, Math.Min(length, 15));
            var sb = new StringBuilder();
            for (int i = 0; i < length; i++)
            {
                sb.Append(Random.Next(0, 10));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Anonymizes a date by shifting it randomly.
        /// </summary>
        private static string AnonymizeDate(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;

            // Extract just the date portion (YYYYMMDD)
            var dateOnly = new string(value.Where(char.IsDigit).ToArray());
            
            // Values with fewer than eight digits in total are returned unchanged. Only the first
            // eight digits are read, as YYYYMMDD.
            if (dateOnly.Length >= 8 && int.TryParse(dateOnly.Substring(0, 4), out int year) && 
                int.TryParse(dateOnly.Substring(4, 2), out int month) &&
                int.TryParse(dateOnly.Substring(6, 2), out int day))
            {
                // The year moves back by 1 to 3 and is floored at 1900. The month is kept. The day
                // moves by -5 to +5 and is clamped to 1..28, so it fits any month. For example,
                // 19850314 becomes a year of 1982..1984 and a day of 9..19.
                year = Math.Max(1900, year - Random.Next(1, 4));
                day = Math.Max(1, Math.Min(28, day + Random.Next(-5, 6)));
                
                var newDate = $"{year:D4}{month:D2}{day:D2}";
                // Anything past the first eight digits, such as a time of day, is carried over
                // unchanged.
                if (dateOnly.Length > 8)
                {
                    newDate += dateOnly.Substring(8);
                }
                
                // Preserve non-digit characters from original
                var result = new StringBuilder();
                int digitIndex = 0;
                foreach (char c in value)
                {
                    // newDate always has as many digits as the original value, because the year is
                    // at least 1900 and month and day are two digits each. So every original digit
                    // is overwritten.
                    if (char.IsDigit(c) && digitIndex < newDate.Length)
                    {
                        result.Append(newDate[digitIndex++]);
                    }
                    else
                    {
                        result.Append(c);
                    }
                }
                return result.ToString();
            }
            
            return value; // If it can't be parsed, return as is
        }

        /// <summary>
        /// Anonymizes phone numbers.
        /// </summary>
        private static string AnonymizePhone(string value, Hl7EncodingCharacters enc)
        {
            // The upper bound is exclusive, so the area code is 200..998.
            int areaCode = Random.Next(200, 999);
            Random.Next(1000000, 9999999);
            
            if (value.Contains(enc.ComponentSeparator)) // XTN data type
            {
                var components = value.Split(enc.ComponentSeparator);
                // Component 2 is read as the equipment type, upper-cased. Matching is by
                // substring, so "Internet" matches both INTERNET and NET.
                var useCode = components.Length > 2 ? components[2].ToUpperInvariant() : "";
                
                if (useCode.Contains("INTERNET") || useCode.Contains("NET") || useCode.Contains("EMAIL"))
                {
                    // It's an email address
                    if (components.Length > 3 && !string.IsNullOrEmpty(components[3]))
                    {
                        components[3] = GenerateFakeEmail();
                    }
                }
                else
                {
                    // Phone number components
                    if (components.Length > 0 && !string.IsNullOrEmpty(components[0]))
                    {
                        components[0] = ReplaceDigitsInString(components[0]);
                    }
                    if (components.Length > 5 && !string.IsNullOrEmpty(components[5]))
                    {
                        components[5] = areaCode.ToString();
                    }
                    if (components.Length > 6 && !string.IsNullOrEmpty(components[6]))
                    {
                        int numLen = components[6].Length;
                        // The local number keeps its length, up to 15 digits.
                        components[6] = GenerateFakeId(numLen);
                    }
                    if (components.Length > 7 && !string.IsNullOrEmpty(components[7]))
                    {
                        components[7] = GenerateFakeId(components[7].Length);
                    }
                }
                return string.Join(enc.ComponentSeparator.ToString(), components);
            }
            
            // A plain phone keeps its punctuation and spacing, so (ddd) ddd-dddd keeps that form.
            return ReplaceDigitsInString(value);
        }
        
        /// <summary>
        /// Length and all non-digits are kept, letters included, which is unlike AnonymizeIdValue.
        /// </summary>
        private static string ReplaceDigitsInString(string value)
        {
            var result = new StringBuilder();
            foreach (char c in value)
            {
                if (char.IsDigit(c))
                {
                    result.Append(Random.Next(0, 10));
                }
                else
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Generates a fake email address.
        /// </summary>
        private static string GenerateFakeEmail()
        {
            // The address is lowercase first.last at one of the listed domains.
            var firstName = FirstNames[Random.Next(FirstNames.Length)].ToLowerInvariant();
            var lastName = LastNames[Random.Next(LastNames.Length)].ToLowerInvariant();
            var domains = new[] { "gmail.com", "yahoo.com", "outlook.com", "example.com", "mail.com" };
            return $"{firstName}.{lastName}@{domains[Random.Next(domains.Length)]}";
        }

        /// <summary>
        /// Generic anonymization for fields without specific rules.
        /// </summary>
        private static string AnonymizeGeneric(string value, Hl7EncodingCharacters enc)
        {
            // For generic fields, just replace with a placeholder indicating anonymization
            // This preserves field structure while removing actual data
            if (string.IsNullOrEmpty(value)) return value;
            
            // Check if it looks like a number/code
            if (value.All(c => char.IsDigit(c) || c == '-' || c == ' '))
            {
                // Values made only of digits, dashes and spaces keep their shape. Anything else,
                // including values with components, becomes the single word REDACTED.
                return ReplaceDigitsInString(value);
            }
            
            // For text fields, return a generic anonymized value
            return "REDACTED";
        }
    }
}
