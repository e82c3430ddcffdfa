/*
 * Supplies a Polly Policy that serves as the retry object.
 */
using System.Data.Common;
using Polly;

namespace Aras.Server.Core.DBClasses
{
    internal interface IRetryObjectProvider
    {
        Policy GetRetryObject();
    }
}
