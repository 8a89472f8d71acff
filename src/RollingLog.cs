/*
 * Appends timestamped single-line messages to a file, rotating it to one .1 backup when the next
 * write would pass 1 MiB. Debug messages are written only when the level is debug or trace. Writes
 * from any thread are serialised by a lock, and I/O failures are swallowed.
 */
using System.Diagnostics;
using System.Text;

namespace Sydania.Bills;

internal sealed class RollingLog
{
    private const int MaxBytes = 1024 * 1024;
    private readonly string path;
    private readonly bool debugEnabled;
    private readonly object gate = new();
    private bool writeFailureReported;

    public RollingLog(string path, string level)
    {
        this.path = Path.GetFullPath(path);
        debugEnabled = string.Equals(level, "debug", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(level, "trace", StringComparison.OrdinalIgnoreCase);
    }

    public void Debug(string message)
    {
        if (debugEnabled) Write("DEBUG " + message);
    }

    public void Write(string message)
    {
        // Long messages are cut to 4096 characters plus an ellipsis; line breaks become spaces so
        // each entry stays on one line.
        if (message.Length > 4096) message = message[..4096] + "...";
        string line = DateTimeOffset.Now.ToString("O") + " " + message.Replace('\r', ' ').Replace('\n', ' ') + Environment.NewLine;
        byte[] encoded = new UTF8Encoding(false).GetBytes(line);
        lock (gate)
        {
            try
            {
                string? directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var existing = new FileInfo(path);
                // The older backup is overwritten, so at most the current file and one backup
                // exist.
                if (existing.Exists && existing.Length + encoded.Length > MaxBytes)
                    File.Move(path, path + ".1", overwrite: true);
                using FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.Read);
                stream.Write(encoded, 0, encoded.Length);
                writeFailureReported = false;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only the first failure after a success is traced, so a locked file does not
                // flood the trace output.
                if (!writeFailureReported)
                    Trace.TraceError("TT Interactive could not write its log: {0}", exception.GetType().Name);
                writeFailureReported = true;
            }
        }
    }
}
