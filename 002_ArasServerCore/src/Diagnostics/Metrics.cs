using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Aras.Server.Core.Diagnostics;

//NOTE: Developer/update the list with renamed metric names. It must be up to date!
// I. User authentication metrics:
// 1) users-logins-counter - counts users logins. FAQ: "How many logins in the system" 

internal abstract class Metric
{
    protected Metric(string name, System.Diagnostics.Metrics.Meter meter)
    {
        Name = name;
        Meter = meter;
    }

    public string Name { get; }

    protected System.Diagnostics.Metrics.Meter Meter { get; }
}

internal class Metrics : IDisposable
{
    /// <summary>
    /// The meter is named after the entry assembly, so every metric is grouped under the host
    /// process's name.
    /// </summary>
    public static readonly string MeterName = Assembly.GetEntryAssembly().GetName().Name;

    private readonly System.Diagnostics.Metrics.Meter _meter;

    public Metrics()
    {
        _meter = new System.Diagnostics.Metrics.Meter(MeterName);
        UsersLoginsCounter = new UsersLoginsCounterMetric(_meter);
    }

    public UsersLoginsCounterMetric UsersLoginsCounter { get; }

    public void Dispose()
    {
        // Disposing the meter stops all counters created from it.
        _meter?.Dispose();
    }
}

internal class UsersLoginsCounterMetric : Metric
{
    private readonly System.Diagnostics.Metrics.Counter<long> _counter;

    /// <summary>
    /// The instrument name equals Name. Renaming it breaks dashboards that sum
    /// users-logins-counter.
    /// </summary>
    public UsersLoginsCounterMetric(System.Diagnostics.Metrics.Meter meter)
        : base("users-logins-counter", meter)
    {
        _counter = Meter.CreateCounter<long>(Name);
    }

    //NOTE: Developer/Technical Author(FAQ):'How Many Logins are in the System' => API:'Sum by users-logins-counter'
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Increment()
    {
        _counter.Add(1);
    }
}
