/*
 * Writes timestamped, categorized log entries to the console and appends them to a file in the
 * user's application data folder. Every level method goes through WriteToFile, which rotates the
 * file once it passes MaxFileSize and appends under a write lock shared by all callers.
 * Continuation lines of multi-line messages are indented to sit under the message text.
 */
using System;
using System.IO;
using System.Threading;

public static class LogWriter
{
    public static string FileName { get; set; } = "AvdTools.log";
    public static string FilePath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\RalreZa";
    /// <summary>
    /// Size limit in bytes; a write that finds the file larger renames it to .old, replacing any
    /// earlier one.
    /// </summary>
    public static int MaxFileSize = 5_000_000;

    private static readonly ReaderWriterLockSlim LockSlim = new ReaderWriterLockSlim();
    public static bool Verbose { get; set; }

    public static void Info(string message)
    {
        WriteToFile(message, "Information");
    }

    public static void Warning(string message)
    {
        WriteToFile(message, "Warning");
    }

    public static void Error(string message)
    {
        WriteToFile(message, "Error");
    }

    public static void Debug(string message)
    {
        WriteToFile(message, "Debug");
    }

    private static void WriteToFile(string message, string category)
    {
        Directory.CreateDirectory(FilePath);
        // The timestamp is padded to 24 characters and the category to 13, so message text starts
        // at column 37.
        var logEntry = DateTime.Now.ToString("yyyy.MM.dd-HH:mm:ss:fff").PadRight(24);
        logEntry += category.PadRight(13);
        logEntry += message;
        var indent = "";
        var splittedMessages = logEntry.Split('\n');
        foreach (var msg in splittedMessages)
        {
            try
            {
                Console.WriteLine(logEntry);
                indent = "";
            }
            catch (Exception)
            {
            }
        }

        try
        {
            var fileInfo = new FileInfo(FilePath + "\\" + FileName);
            // Length throws when no file exists yet, and the empty catch lets the append below
            // create the file.
            if (fileInfo.Length > MaxFileSize)
            {
                if (File.Exists(FilePath + "\\" + FileName + ".old"))
                    File.Delete(FilePath + "\\" + FileName + ".old");
                File.Move(FilePath + "\\" + FileName, FilePath + "\\" + FileName + ".old");
            }
        }
        catch
        {
        }

        LockSlim.EnterWriteLock();
        try
        {
            try
            {
                using var writer = new StreamWriter(FilePath + "\\" + FileName, true);
                foreach (var msg in splittedMessages)
                {
                    writer.WriteLine(indent + msg);
                    indent = "".PadRight(37);
                }

                // Returning here still runs the finally block, which releases the lock.
                if (Verbose == false) return;
                // Pads each newline with 46 spaces: 9 for "Verbose: " plus the 37 prefix columns.
                logEntry = logEntry.Replace("\n", "\n".PadRight(47));
                Console.WriteLine($"Verbose: {logEntry}");
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            LockSlim.ExitWriteLock();
        }
    }
}
