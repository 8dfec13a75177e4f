namespace WelviRo;

/// <summary>
/// Where the help viewer finds its manual: the embedded-resource name prefix that the topic table,
/// the topic pages and their images share (HelpWindowViewModel reads topics under the same prefix).
/// </summary>
public static class HelpViewerWindow
{
    public static string ManualResourcePrefix => UiStrings.fC();
}
