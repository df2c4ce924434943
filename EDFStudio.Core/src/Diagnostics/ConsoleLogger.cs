namespace EDFStudio.Core.Diagnostics;

/// <summary>
/// Minimal diagnostic logger for the EDFStudio shell.
/// </summary>
public sealed class ConsoleLogger : ILogger
{
    private readonly string _name;

    public ConsoleLogger(string name)
    {
        _name = name;
    }

    public void LogInformation(string message)
    {
        WriteLine("INFO", message);
    }

    public void LogWarning(string message)
    {
        WriteLine("WARN", message);
    }

    public void LogError(string message, Exception? exception = null)
    {
        WriteLine("ERROR", message);
        if (exception is not null)
        {
            WriteLine("ERROR", exception.ToString());
        }
    }

    public void LogDebug(string message)
    {
        WriteLine("DEBUG", message);
    }

    private void WriteLine(string level, string message)
    {
#if DEBUG
        Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{_name}] [{level}] {message}");
#endif
    }
}
