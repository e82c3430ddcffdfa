using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// interface for ApplySoapAction module.
    /// </summary>
    internal interface IApplySoapAction
    {
        /// <summary>
        /// Validates and builds query to interact with database in accordance to the soap action
        /// </summary>
        /// <param name="soapAction">String describes what AML operation need to process.</param>
        /// <param name="inDom">input document;</param>
        /// <param name="outDom"> oputput document;</param>
        /// <param name="securityCheck">If true performs security check.</param>
        void Apply(string soapAction, XmlDocument inDom, XmlDocument outDom, bool securityCheck);
    }
}
