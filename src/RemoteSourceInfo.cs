// The remote source of a document is the document's own source record (MainWindow.Async reads it
// from DocumentViewModel.SourceInfo and writes it back there), so both names are one type.
global using RemoteSourceInfo = WelviRo.DocumentSourceInfo;
