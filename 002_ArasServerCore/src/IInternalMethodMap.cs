/*
 * Maps a method name to the Type that implements it.
 */
using System;

namespace Aras.Server.Core
{
    internal interface IInternalMethodMap
    {
        Type GetMethodType(string name);
    }
}
