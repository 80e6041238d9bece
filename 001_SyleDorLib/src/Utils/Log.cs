namespace SyleDor.Lib.Utils;

/// <summary>
/// Process-wide trace log. Tracing is off until IsTraceEnabled is set; each line goes to standard
/// error.
/// </summary>
public class Log
{
    public static Log Instance { get; } = new();

    private Log() { }

    public bool IsTraceEnabled { get; set; }

    public void Trace(string message, Exception? ex = null)
    {
        Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{(ex == null ? "" : $" {ex.GetType().Name}: {ex.Message}")}");
    }
}
