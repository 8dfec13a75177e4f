namespace WelviRo;

/// <summary>
/// The shape class ValueClassifier gives a value. The numbers are computed: classes 1–7 are the
/// date-time precisions without an offset and 8–14 the same with one; 1–15 count as known.
/// </summary>
public enum ValueFormatClass : byte
{
    None = 0,
    DateTimeToYear = 1,
    DateTimeToMonth = 2,
    DateTimeToDay = 3,
    DateTimeToHour = 4,
    DateTimeToMinute = 5,
    DateTimeToSecond = 6,
    DateTimeToFraction = 7,
    DateTimeToYearWithOffset = 8,
    DateTimeToMonthWithOffset = 9,
    DateTimeToDayWithOffset = 10,
    DateTimeToHourWithOffset = 11,
    DateTimeToMinuteWithOffset = 12,
    DateTimeToSecondWithOffset = 13,
    DateTimeToFractionWithOffset = 14,
    NotADateTime = 15,
    WholeNumber = 16,
    DecimalNumber = 17,
    NotANumber = 18,
    TextNumber = 19,
    Text = 20
}
