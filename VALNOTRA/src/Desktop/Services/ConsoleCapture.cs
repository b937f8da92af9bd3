using System;
using System.IO;

namespace VALNOTRA.Desktop.Services;

public static class ConsoleCapture
{
    // Console is a process-wide singleton, so two concurrent captures would stomp each
    // other's output sinks. Serialize.
    private static readonly object Gate = new();

    /// <summary>
    /// Stdout and stderr go to one shared buffer. Exceptions are returned rather than thrown, and
    /// the previous writers are restored either way.
    /// </summary>
    public static (T? Value, string Output, Exception? Error) Run<T>(Func<T> run)
    {
        ArgumentNullException.ThrowIfNull(run);
        lock (Gate)
        {
            var sw = new StringWriter();
            var prevOut = Console.Out;
            var prevErr = Console.Error;
            try
            {
                Console.SetOut(sw);
                Console.SetError(sw);
                return (run(), Flush(sw), null);
            }
            catch (Exception ex)
            {
                // Output written before the throw is still returned.
                return (default, Flush(sw), ex);
            }
            finally
            {
                Console.SetOut(prevOut);
                Console.SetError(prevErr);
            }
        }
    }

    // Flush both targets before snapshotting, while they still point at the capture writer.
    private static string Flush(StringWriter sw)
    {
        try { Console.Out.Flush(); Console.Error.Flush(); } catch { }
        return sw.ToString();
    }
}
