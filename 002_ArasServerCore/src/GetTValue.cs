/*
 * Returns an ICacheable value of type T for one ArrayList key.
 */
using System.Collections;
using Aras.IOME;

namespace Aras.Server.Core;

internal delegate T GetTValue<T>(ArrayList key) where T : ICacheable;
