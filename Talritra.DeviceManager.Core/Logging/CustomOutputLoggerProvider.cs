/*
 * Hands out a new CustomOutputLogger for every category, so all categories share one static output
 * callback.
 */
using Microsoft.Extensions.Logging;

namespace Talritra.DeviceManager.Core.Logging;

public class CustomOutputLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName)
    {
        return new CustomOutputLogger();
    }

    public void Dispose()
    {
    }
}
