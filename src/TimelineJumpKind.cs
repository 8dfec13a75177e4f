namespace WelviRo;

/// <summary>
/// What a jump from an activity-timeline entry does.
/// </summary>
public enum TimelineJumpKind
{
    Focus,
    ViewingThis,
    ViewingOther,
    ReplayInTab,
    ReplayInNewTab
}
