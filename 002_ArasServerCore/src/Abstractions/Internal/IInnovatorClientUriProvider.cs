/*
 * Supplies a client address as a System.Uri rather than a string.
 */
using System;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IInnovatorClientUriProvider
    {
        Uri GetInnovatorClientUri();
    }
}
