/*
 * Bundles what a conversion request needs to travel through an asynchronous call. That is the user
 * credentials, database, server address, conversion service client, item XML and conversion task,
 * plus a flag for the first request.
 */
using Aras.ConversionFramework.Converter;
using Aras.ConversionFramework.Models;
using Aras.ConversionFramework.Proxy;
using Aras.Server.Core;
using System;
using System.Xml;

namespace Aras.Server.Core
{
    internal class AsyncResultData
    {
        /// <summary>
        /// This is the signature for a callback that turns a finished asynchronous call into an
        /// array of file conversion results.
        /// </summary>
        internal delegate FileConversionResult[] OnConvertCompleteCallback(IAsyncResult result);

        internal string Url { get; }
        internal string UserName { get; }
        internal string UserPassword { get; }
        internal string DataBase { get; }
        internal ConversionServiceClient ServiceClient { get; }
        internal XmlDocument ItemData { get; }
        internal ConversionTask Ctask { get; }
        internal bool IsFirstRequest { get; }

        internal AsyncResultData(string login, string password, string database, Uri serverUrl, ConversionServiceClient serviceClient, XmlDocument itemData, ConversionTask ctask, bool isFirstRequest)
        {
            UserName = login;
            UserPassword = password;
            DataBase = database;
            ServiceClient = serviceClient;
            ItemData = itemData;
            // Only the string form of the server URI is kept, and a null serverUrl throws at this
            // point.
            Url = serverUrl.ToString();
            Ctask = ctask;
            IsFirstRequest = isFirstRequest;
        }
    }
}
