/*
 * Wraps an existing ILoggerFactory: logger creation and disposal pass straight through, but adding
 * a provider always throws NotSupportedException.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core;

/// <summary>
/// returns loggers injected by a different container.
/// </summary>
internal class ArasLoggerFactory : ILoggerFactory
{
    private readonly ILoggerFactory _loggerFactory;

    public ArasLoggerFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
    {
        return _loggerFactory.CreateLogger(categoryName);
    }

    public void AddProvider(ILoggerProvider provider)
    {
        throw new NotSupportedException(
            "Adding of provider to existing logger is forbidden to prevent unexpected behavior.");
    }

    public void Dispose()
    {
        // Disposing this wrapper also disposes the wrapped factory, which affects any other code
        // that still holds it.
        _loggerFactory.Dispose();
    }
}
