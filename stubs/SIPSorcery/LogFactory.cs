// Stands in for the SIPSorcery package (SIPSorcery.LogFactory), which cannot be had here.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace SIPSorcery;

public static class LogFactory
{
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;

    public static void Set(ILoggerFactory factory) => _factory = factory;

    internal static ILogger CreateLogger(string category) => _factory.CreateLogger(category);
}
