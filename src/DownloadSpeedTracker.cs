using System.Diagnostics;

namespace WelviRo
{
    /// <summary>
    /// Turns the per-file progress of a multi-file download into a transfer speed. Each file's
    /// byte count starts again at zero, so the bytes of finished files are carried over when the
    /// file changes. The speed is averaged over the last few seconds.
    /// </summary>
    public sealed class DownloadSpeedTracker
    {
        private static readonly TimeSpan Window = TimeSpan.FromSeconds(3);
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private readonly Queue<(TimeSpan At, long Total)> _samples = new();
        private int _fileIndex = -1;
        private string? _fileName;
        private long _finishedBytes;
        private long _currentBytes;

        /// <summary>Records the progress and returns bytes per second, or null while too little time has passed.</summary>
        public double? Update(int fileIndex, int fileCount, string? fileName, int filePercent, long bytesDownloaded)
        {
            if (fileIndex != _fileIndex || fileName != _fileName)
            {
                _finishedBytes += _currentBytes;
                _currentBytes = 0;
                _fileIndex = fileIndex;
                _fileName = fileName;
            }
            _currentBytes = Math.Max(_currentBytes, bytesDownloaded);

            var now = _clock.Elapsed;
            var total = _finishedBytes + _currentBytes;
            _samples.Enqueue((now, total));
            while (_samples.Count > 2 && now - _samples.Peek().At > Window)
                _samples.Dequeue();

            var first = _samples.Peek();
            var seconds = (now - first.At).TotalSeconds;
            return seconds < 0.5 ? null : (total - first.Total) / seconds;
        }
    }
}
