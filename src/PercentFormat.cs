using System.Globalization;

namespace WelviRo;

/// <summary>
/// One way of writing a percentage everywhere: at most one decimal, invariant culture. Values are
/// already percentages (0–100), and deltas are percentage points.
/// </summary>
public static class PercentFormat
{
    /// <summary>The number alone, for example 95 or 87.5; callers add the sign.</summary>
    public static string Format(double percent) => Math.Round(percent, 1).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>The number with its percent sign, for example 87.5%.</summary>
    public static string Rate(double percent) => Format(percent) + "%";

    /// <summary>A signed change in points: +15 points, −7.5 points, 0 points.</summary>
    public static string FormatDelta(double delta)
    {
        double rounded = Math.Round(delta, 1);
        string sign = rounded > 0 ? "+" : rounded < 0 ? "\u2212" : "";
        return sign + Format(Math.Abs(rounded)) + " points";
    }
}
