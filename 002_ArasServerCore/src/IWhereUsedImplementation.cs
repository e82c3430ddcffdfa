/*
 * Contract for a where-used strategy that reads a request document and writes its result into a
 * response document, using the database passed in on each call.
 */
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;
using Aras.QueryBuilder.DataModel;

namespace Aras.Server.Core
{
    internal interface IWhereUsedImplementation
    {
        void GetWhereUsed(XmlDocument itemDom, XmlDocument responseDom, IDatabase database);
    }
}
