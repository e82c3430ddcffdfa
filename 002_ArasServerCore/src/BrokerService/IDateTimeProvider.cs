using System;

// ReSharper disable once CheckNamespace
namespace Aras.Server.Core.BrokerService
{
    /// <summary>
    /// The setter lets the current time be replaced, so token timing can be controlled.
    /// </summary>
    internal interface IDateTimeProvider
    {
        DateTime Now { get; set; }
    }
}
