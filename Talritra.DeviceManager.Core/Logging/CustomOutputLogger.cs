/*
 * Forwards log messages at Information or above that carry the shared EventId to the static
 * WriteAction callback, as the state's text. Nothing is written while WriteAction is unset.
 */
using Microsoft.Extensions.Logging;

namespace Talritra.DeviceManager.Core.Logging;

public class CustomOutputLogger : ILogger
{
    public static readonly EventId EventId = new(0);

    public static Action<string>? WriteAction;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        // EventId equality compares only the numeric id, so any entry logged with id 0, including
        // one logged without an id, passes.
        if (eventId == EventId)
        {
            WriteAction?.Invoke(state!.ToString()!);
        }
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        return logLevel >= LogLevel.Information;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull
    {
        return null;
    }
}
