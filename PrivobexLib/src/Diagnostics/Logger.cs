using System;

namespace Privobex.Diagnostics
{
    /// <summary>
    /// Writes log entries to the standard error stream of the host process.
    /// </summary>
    public static class Logger
    {
        public static void Log(MessageLevel level, string message, string category, string details, Exception exception)
        {
            var entry = $"{DateTimeOffset.Now:o} [{level}]{(string.IsNullOrEmpty(category) ? "" : " " + category + ":")} {message}";
            if (!string.IsNullOrEmpty(details))
                entry += Environment.NewLine + details;
            else if (exception != null)
                entry += Environment.NewLine + exception;

            Console.Error.WriteLine(entry);
        }
    }
}
