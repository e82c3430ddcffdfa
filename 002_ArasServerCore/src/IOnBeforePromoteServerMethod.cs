/*
 * Contract for before-promote server methods: connection, request document,
 * OnBeforePromoteEventArgs, then response document.
 */
using System.Xml;

namespace Aras.Server.Core
{
    using Aras.IOM;

    public interface IOnBeforePromoteServerMethod
    {
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, OnBeforePromoteEventArgs eventData
          , XmlDocument outDom);
    }
}
