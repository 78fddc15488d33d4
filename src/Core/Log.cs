/*
 * Appends timestamped lines, each with a level label, to one text file chosen by Init. Writes made
 * before Init are dropped. The size limit is checked only in Init, which renames a file over the
 * limit to ".old" so the new run starts with a fresh file. All file access runs under one lock,
 * and I/O errors are swallowed, so logging never throws to its callers.
 */
using System;
using System.IO;
using System.Text;

namespace ZenbeLix.Core;

public static class Log
{
    /// <summary>
    /// This is 1024 × 1024 bytes. It is compared only in Init, so the file can grow past it during
    /// a run.
    /// </summary>
    private const long MaxBytes = 1048576;
    /// <summary>
    /// Shared by Init and Write, so a change of path and the appends never interleave.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Stays null until Init runs. Write returns early while it is null.
    /// </summary>
    private static string? _path;

    public static void Init(string path)
    {
        lock (Gate)
        {
            // The path is set before the rotation attempt, so logging works even if the rotation
            // fails.
            _path = path;
            try
            {
                var info = new FileInfo(path);
                // The test is strictly greater, so a file of exactly 1048576 bytes is kept as it
                // is.
                if (info.Exists && info.Length > MaxBytes)
                {
                    // File.Move fails if the target exists, so the older ".old" file is deleted
                    // first. File.Delete does not fail when the file is missing.
                    var old = path + ".old";
                    System.IO.File.Delete(old);
                    System.IO.File.Move(path, old);
                }
            }
            catch
            {
            }
        }
    }

    public static void Info(string message) => Write(Lang.T("инфо", "info"), message);
    public static void Warn(string message) => Write(Lang.T("внимание", "warning"), message);
    public static void Error(string message) => Write(Lang.T("ошибка", "error"), message);

    /// <summary>
    /// Logs only the exception's short type name and message, with no stack trace and no inner
    /// exceptions.
    /// </summary>
    public static void Error(string message, Exception ex) =>
        Write(Lang.T("ошибка", "error"), message + ": " + ex.GetType().Name + ": " + ex.Message);

    private static void Write(string level, string message)
    {
        // The line is built before the lock is taken, so with several threads a later timestamp
        // can land in the file ahead of an earlier one.
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
        lock (Gate)
        {
            if (_path == null) return;
            try
            {
                // Opens, appends and closes the file on every call, and creates the file if it is
                // missing.
                System.IO.File.AppendAllText(_path, line, Encoding.UTF8);
            }
            catch
            {
            }
        }
    }
}
