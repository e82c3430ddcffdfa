/*
 * Produces new ids, a batch sized by quantity, and deterministic ids from parts plus salt.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IGuidModule
    {
        string NewId();
        string GenerateNewGuidEx(long quantity);
        string CalculateDeterministicId(IEnumerable<string> parts, string salt = "");
    }
}
