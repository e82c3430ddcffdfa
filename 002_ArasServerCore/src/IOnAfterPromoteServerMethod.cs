/*
 * Contract for after-promote server methods: connection, request document,
 * OnAfterPromoteEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnAfterPromoteServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnAfterPromoteEventArgs eventData
          , XmlDocument outDom);
    }
}
