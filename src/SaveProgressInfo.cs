namespace WelviRo;

/// <summary>
/// Hands a file export's progress to its progress window. A background export posts each tick
/// to the window's thread instead of waiting for it, so the writer never stalls on the UI.
/// </summary>
public sealed class SaveProgressInfo : IProgress<ExportProgress>
{
    private readonly SaveProgressWindow _window;
    private readonly bool _background;

    public SaveProgressInfo(SaveProgressWindow window, bool background)
    {
        _window = window;
        _background = background;
    }

    public void Report(ExportProgress value)
    {
        if (_background)
            _window.Dispatcher.BeginInvoke(() => _window.UpdateProgress(value.MessagesExported, value.TotalMessages, value.FilesCreated, value.CurrentFile));
        else
            _window.UpdateProgress(value.MessagesExported, value.TotalMessages, value.FilesCreated, value.CurrentFile);
    }
}
