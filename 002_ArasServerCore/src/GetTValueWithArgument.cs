/*
 * Returns an ICacheable value of type T for one string.
 */
using Aras.IOME;

namespace Aras.Server.Core;

internal delegate T GetTValueWithArgument<T>(string str) where T : ICacheable;
