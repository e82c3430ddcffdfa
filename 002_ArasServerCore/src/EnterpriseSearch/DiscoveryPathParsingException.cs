/*
 * Exception type with the three standard constructors, each passing its message and optional inner
 * exception straight to Exception.
 */
using System;

namespace Aras.Server.Core.EnterpriseSearch;

public class DiscoveryPathParsingException : Exception
{
    public DiscoveryPathParsingException()
    { }

    public DiscoveryPathParsingException(string message) : base(message)
    { }

    public DiscoveryPathParsingException(string message, Exception ex) : base(message, ex)
    { }
}
