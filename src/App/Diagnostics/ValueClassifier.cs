/*
 * Classifies trimmed HL7 field values by shape. A data type code is first mapped to a FormatKind,
 * and ClassifyValue then sends the value to a number, date, or date-time/time shape test. The
 * shape tests look only at characters, lengths and two-digit ranges; they never build a date or
 * parse a number. Date-time and time results share one shape numbering, and the offset variants
 * are reached from it by a fixed shift.
 */
using System;
using WelviRo;

namespace App.Diagnostics
{
    internal static class ValueClassifier
    {
        /// <summary>
        /// Maps an HL7 data type code to the kind of value it carries. Unknown codes are
        /// treated as text only when the caller asks for it.
        /// </summary>
        internal static FormatKind ParseFormatKind(string format, bool forText)
        {
            // Null or empty codes return None before any comparison, whatever forText is.
            if (string.IsNullOrEmpty(format))
            {
                return FormatKind.None;
            }
            if (format == Resources2.UiStrings.Km())
            {
                return FormatKind.DateTime;
            }
            if (format == Resources2.UiStrings.Kk())
            {
                return FormatKind.Date;
            }
            if (format == Resources2.UiStrings.Kl())
            {
                return FormatKind.Time;
            }
            if (format == Resources2.UiStrings.Kg() || format == Resources2.UiStrings.Kh())
            {
                return FormatKind.Number;
            }
            // These codes map to None explicitly, so forText cannot turn them into Text.
            if (format == Resources2.UiStrings.Ke() || format == Resources2.UiStrings.Kf() || format == Resources2.UiStrings.kV())
            {
                return FormatKind.None;
            }
            // Any code not matched above ends here: Text when forText is true, otherwise None.
            return forText ? FormatKind.Text : FormatKind.None;
        }

        // Values longer than this after trimming are not classified.
        internal const int MaxValueLength = 64;

        /// <summary>
        /// Shallow shape classification of a scalar. The format kind selects which rules
        /// apply; empty, over-long or not-applicable values classify as None.
        /// </summary>
        internal static ValueFormatClass ClassifyValue(ReadOnlySpan<char> value, FormatKind kind)
        {
            // Kind None returns before trimming, so even a non-empty value gets None.
            if (kind == FormatKind.None)
            {
                return ValueFormatClass.None; // HL7 OM: format not applicable
            }

            // Trimming comes first so that surrounding whitespace neither counts toward
            // MaxValueLength nor breaks the digit checks in the shape tests.
            value = value.Trim();
            if (value.IsEmpty || value.Length > MaxValueLength)
            {
                return ValueFormatClass.None; // HL7 null or suspect value
            }

            // Under Text, a value that passes the number test is reported as TextNumber. For
            // example, " -12.5 " trims to "-12.5", which gives TextNumber under Text and
            // DecimalNumber under Number.
            return kind switch
            {
                FormatKind.DateTime => ClassifyDateTimeShape(value, timeOnly: false),
                FormatKind.Date => ClassifyDateShape(value),
                FormatKind.Time => ClassifyDateTimeShape(value, timeOnly: true),
                FormatKind.Number => ClassifyNumberShape(value, out var isDecimal)
                    ? (isDecimal ? ValueFormatClass.DecimalNumber : ValueFormatClass.WholeNumber)
                    : ValueFormatClass.NotANumber,
                FormatKind.Text => ClassifyNumberShape(value, out _)
                    ? ValueFormatClass.TextNumber
                    : ValueFormatClass.Text,
                _ => ValueFormatClass.None,
            };
        }

        internal static bool IsKnownFormat(ValueFormatClass klass) => (byte)klass is >= 1 and <= 15;

        // Pure number-shape test: optional sign, digits, at most one decimal point.
        private static bool ClassifyNumberShape(ReadOnlySpan<char> value, out bool isDecimal)
        {
            isDecimal = false;
            int i = 0;
            // One leading sign is allowed; a sign anywhere else fails in the character loop.
            if (i < value.Length && (value[i] is '+' or '-')) i++;

            int digits = 0;
            bool sawDot = false;
            for (; i < value.Length; i++)
            {
                char ch = value[i];
                if (char.IsAsciiDigit(ch))
                {
                    digits++;
                    continue;
                }

                // A second '.' falls through to return false below, so "1.2.3" is not a number.
                if (ch == '.' && !sawDot)
                {
                    sawDot = true;
                    continue;
                }

                return false;
            }

            isDecimal = sawDot;
            // At least one digit is required. So "+", "." and "-." fail, while "5." and ".5" pass,
            // both with isDecimal true.
            return digits > 0;
        }

        // Each class enumerates exactly the lengths the HL7 DTM/TM grammars allow.
        // Everything else is NotADateTime.
        private static ValueFormatClass ClassifyDateTimeShape(ReadOnlySpan<char> value, bool timeOnly)
        {
            // Zone offset: +HHMM or -HHMM, never at the start of the value.
            bool hasOffset = false;
            // The first '+' or '-' is taken as the start of the offset. Everything after it must
            // be exactly four digits HHMM, with hours 0–23 and minutes 0–59, so a second sign
            // makes the offset fail the digit check.
            int offsetSign = value.IndexOfAny('+', '-');
            if (offsetSign >= 0)
            {
                var offset = value[(offsetSign + 1)..];
                if (offsetSign == 0 || offset.Length != 4 || !IsAllDigits(offset) ||
                    !AllDigitsInRange(offset[..2], 0, 23) || !AllDigitsInRange(offset[2..], 0, 59))
                {
                    return ValueFormatClass.NotADateTime;
                }
                hasOffset = true;
                // The offset is cut off before the fraction is looked for, so a fraction can only
                // sit between the seconds and the offset.
                value = value[..offsetSign];
            }

            int fractionSuffix = 0;
            int fractionSeparator = value.IndexOf('.');
            if (fractionSeparator >= 0)
            {
                var fraction = value[(fractionSeparator + 1)..];
                // One to four fraction digits are accepted; an empty fraction, as in "123045.",
                // fails here.
                if (fraction.Length is < 1 or > 4 || !IsAllDigits(fraction))
                {
                    return ValueFormatClass.NotADateTime;
                }
                fractionSuffix = fraction.Length;
                value = value[..fractionSeparator];
            }

            // What remains after removing the offset and the fraction must be digits only.
            if (!IsAllDigits(value))
            {
                return ValueFormatClass.NotADateTime;
            }

            ReadOnlySpan<char> timeSpan;
            int shape;
            if (timeOnly)
            {
                if (value.Length is not (2 or 4 or 6))
                {
                    return ValueFormatClass.NotADateTime;
                }
                timeSpan = value;
                // Time lengths 2, 4 and 6 give shapes 3, 4 and 5. These are the same shapes a
                // date-time reaches at 10, 12 and 14 digits, so a time HHMM and a date-time to the
                // minute share a class.
                shape = 3 + value.Length / 2 - 1;
            }
            else
            {
                if (value.Length is not (4 or 6 or 8 or 10 or 12 or 14))
                {
                    return ValueFormatClass.NotADateTime;
                }
                // Month and day are checked only when the value is long enough to contain them.
                if (value.Length >= 6 && !AllDigitsInRange(value.Slice(4, 2), 1, 12))
                {
                    return ValueFormatClass.NotADateTime; // month
                }
                if (value.Length >= 8 && !AllDigitsInRange(value.Slice(6, 2), 1, 31))
                {
                    return ValueFormatClass.NotADateTime; // day
                }

                // The time part of a date-time starts after the eight date digits. Shorter values
                // have no time part and skip the hour, minute and second checks.
                timeSpan = value.Length > 8 ? value.Slice(8) : ReadOnlySpan<char>.Empty;
                shape = value.Length switch
                {
                    4 => 0, 6 => 1, 8 => 2, 10 => 3, 12 => 4, _ => 5,
                };
            }

            if (timeSpan.Length >= 2 && !AllDigitsInRange(timeSpan.Slice(0, 2), 0, 23))
            {
                return ValueFormatClass.NotADateTime; // hour
            }
            if (timeSpan.Length >= 4 && !AllDigitsInRange(timeSpan.Slice(2, 2), 0, 59))
            {
                return ValueFormatClass.NotADateTime; // minute
            }
            if (timeSpan.Length >= 6 && !AllDigitsInRange(timeSpan.Slice(4, 2), 0, 59))
            {
                return ValueFormatClass.NotADateTime; // second
            }

            // A fraction is only valid after full seconds.
            if (fractionSuffix > 0)
            {
                // Shape 5 means seconds are present (six time digits or fourteen date-time
                // digits); anything shorter with a fraction is rejected.
                if (shape != 5)
                {
                    return ValueFormatClass.NotADateTime;
                }
                shape = 6;
            }
            // Shapes 0–6 map to classes 1–7 without an offset and 8–14 with one. For example, a
            // 14-digit value with a ".25" fraction and a "+0100" offset has shape 6 and yields
            // class 14.
            return (ValueFormatClass)((hasOffset ? 8 : 1) + shape);
        }

        private static ValueFormatClass ClassifyDateShape(ReadOnlySpan<char> value)
        {
            // Dates take no fraction or offset: only 4, 6 or 8 digits.
            if (!IsAllDigits(value) || value.Length is not (4 or 6 or 8))
            {
                return ValueFormatClass.NotADateTime;
            }
            // For an 8-digit value with a valid day, the first arm fails. The month arm is then
            // tried because 8 also matches >= 6, so both month and day get checked.
            return value.Length switch
            {
                >= 8 when !AllDigitsInRange(value.Slice(6, 2), 1, 31) => ValueFormatClass.NotADateTime,
                >= 6 when !AllDigitsInRange(value.Slice(4, 2), 1, 12) => ValueFormatClass.NotADateTime,
                _ => value.Length switch
                {
                    4 => ValueFormatClass.DateTimeToYear,
                    6 => ValueFormatClass.DateTimeToMonth,
                    _ => ValueFormatClass.DateTimeToDay,
                },
            };
        }

        // An empty span is not all digits.
        private static bool IsAllDigits(ReadOnlySpan<char> value) => value.Length > 0 && !value.ContainsAnyExceptInRange('0', '9');

        // Two ASCII digits as an integer, assuming the caller has checked IsAllDigits.
        private static bool AllDigitsInRange(ReadOnlySpan<char> twoDigits, int minInclusive, int maxInclusive)
        {
            // Reads only the first two characters; every caller passes a two-character slice.
            var value = (twoDigits[0] - '0') * 10 + (twoDigits[1] - '0');
            return value >= minInclusive && value <= maxInclusive;
        }
    }
}
