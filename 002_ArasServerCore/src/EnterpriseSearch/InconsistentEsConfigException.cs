/*
 * Exception type whose parameterless constructor supplies a fixed default message, while the other
 * constructors pass the caller's message and inner exception to Exception.
 */
using System;

namespace Aras.Server.Core.EnterpriseSearch;

public class InconsistentEsConfigException : Exception
{
    public InconsistentEsConfigException() : base("Enterprise search config is inconstent!")
    {}

    public InconsistentEsConfigException(string message) : base(message)
    { }

    public InconsistentEsConfigException(string message, Exception ex) : base(message, ex)
    { }
}
