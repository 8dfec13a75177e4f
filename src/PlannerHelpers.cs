/*
 * Small helpers of the interface planner: the message type test that groups spec fields by event
 * type, and the names of the offline template test plan.
 */
namespace WelviRo;

/// <summary>Tests a field's message types (e.g. "ADT^A04") against an event type (e.g. "ADT").</summary>
public sealed class MessageTypeMatcher
{
    public string ExpectedName { get; set; } = "";

    /// <summary>
    /// True when the message type is the expected one, or its message class (the part before the
    /// first '^') is; "All" takes every message type. Case is ignored.
    /// </summary>
    public bool MatchesExpectedName(string messageType)
    {
        if (string.Equals(ExpectedName, "All", StringComparison.OrdinalIgnoreCase) || string.Equals(messageType, ExpectedName, StringComparison.OrdinalIgnoreCase))
            return true;
        var messageClass = messageType?.Split('^')[0];
        return string.Equals(messageClass, ExpectedName, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>An AI provider choice; Offline runs no AI request.</summary>
public sealed record AnthropicProviderOption(string Id)
{
    public static AnthropicProviderOption Offline { get; } = new("offline");
}

/// <summary>Names of the template test plan the planner runs offline.</summary>
public static class TemplateTestSupport
{
    public const string TemplateTestPlanIdSuffix = "-template-test";
    public const string DefaultModeName = "Default";
}
