using System.Xml;

namespace Aras.Server.Core.Abstractions.Internal
{
    /// <summary>
    /// interface for ArasSessionManager module.
    /// </summary>
    internal interface IArasSessionManager
    {
        /// <summary>
        /// Reads the session from the input document; the overload takes the session id directly
        /// and can sort the users by name.
        /// </summary>
        void GetUsersList(XmlDocument inDom, XmlDocument outDom);
        void GetUsersList(string arasSessionId, XmlDocument outDom, bool orderByName);
        /// <summary>
        /// The users to delete are read from inDom.
        /// </summary>
        void DeleteUsers(XmlDocument inDom, XmlDocument outDom);
        /// <summary><para>Method removes session from Application.</para></summary>
        /// <param name="tmpSessId">temp session ID</param>
        void RemoveSessionFromApp(string tmpSessId);
    }
}
