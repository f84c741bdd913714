// Stand-in for the shared logging package: the error log the chat writes to.
namespace TELTATRO.Common.Logging;

/// <summary>Extra facts about a logged error; None carries nothing.</summary>
public sealed class LogMetaData
{
    public static LogMetaData None { get; } = new();
}

/// <summary>Where errors that are handled, and so not thrown on, are written down.</summary>
public interface IErrorLogger
{
    void AddToErrorLog(Exception exception, string message, LogMetaData? metaData = null);
}

/// <summary>Writes each error's message and exception to standard error.</summary>
public sealed class ConsoleErrorLogger : IErrorLogger
{
    public void AddToErrorLog(Exception exception, string message, LogMetaData? metaData = null)
        => Console.Error.WriteLine($"{message}{Environment.NewLine}{exception}");
}
