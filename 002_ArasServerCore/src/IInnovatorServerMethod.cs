namespace Aras.Server.Core
{
    using System.Xml;
    using Aras.IOM;

    /// <summary>
    /// Unless explicitly stated otherwise; All methods, that accept XmlDocument as a parameter
    /// (except definition methods) should return XmlDocument as well.
    /// </summary>
    public interface IInnovatorServerMethod
    {
        /// <summary>
        /// Plain server method hook; it reads the request from inDom and writes its result into
        /// outDom.
        /// </summary>
        void FNCMethod(IServerConnection innovatorObjectArg, XmlDocument inDom, XmlDocument outDom);
    }
}
