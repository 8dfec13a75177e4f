using System.Collections.Generic;

namespace WelviRo;

/// <summary>
/// The sending facilities and message types currently selected on the Statistics tab.
/// </summary>
public sealed record StatisticsSelection(
    IReadOnlyList<string> SendingFacilities,
    IReadOnlyList<string> MessageTypes);
