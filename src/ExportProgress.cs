namespace WelviRo;

/// <summary>
/// One progress tick of a file export: messages written so far, the expected total, files opened
/// and the file being written.
/// </summary>
public sealed record ExportProgress(int MessagesExported, int TotalMessages, int FilesCreated, string CurrentFile);
