using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Small class that provides the error codes that are going to be used
    /// inside the HnKernel. The <see cref="XmlQualifiedName"/> class is used to make sure
    /// these faults can be used within a SOAP envelope.
    /// </summary>
    internal class FaultCodes
    {
        //Hide the constructor.
        private FaultCodes() {}

        #region Authenticate_SessionTimeout
        /// <summary>
        /// Returns the soap faultcode for Authenticate_SessionTimeout
        /// </summary>
        internal static XmlQualifiedName Authenticate_SessionTimeout
        {
            get { return new XmlQualifiedName("Server.Authentication.SessionTimeout", "SOAP-ENV"); }
        }
        #endregion
        
        #region Authenticate_YouAreDisconnected
        /// <summary>
        /// Returns the soap faultcode for Authenticate_YouAreDisconnected
        /// </summary>
        internal static XmlQualifiedName Authenticate_YouAreDisconnected
        {
            get { return new XmlQualifiedName("Server.Authentication.YouAreDisconnected", "SOAP-ENV"); }
        }
        #endregion
        
        #region DeleteItem_ItemIsUsed
        /// <summary>
        /// Returns the soap faultcode for DeleteItem_ItemIsUsed
        /// </summary>
        internal static XmlQualifiedName DeleteItem_ItemIsUsed
        {
            get { return new XmlQualifiedName("Server.DeleteItem.ItemIsUsed", "SOAP-ENV"); }
        }
        #endregion
        
        #region GetItem_NoItemsFound
        /// <summary>
        /// Returns the soap faultcode for GetItem_NoItemsFound
        /// </summary>
        internal static XmlQualifiedName GetItem_NoItemsFound
        {
            // Unlike the others, this code is the bare name "0" with no SOAP-ENV namespace.
            get { return new XmlQualifiedName("0"); }
        }
        #endregion
        
        #region Permission_NoPermissionsForActionFound
        /// <summary>
        /// Returns the soap faultcode for Permission_NoPermissionsForActionFound
        /// </summary>
        internal static XmlQualifiedName Permission_NoPermissionsForActionFound
        {
            get { return new XmlQualifiedName("Server.Permission.NoPermissionsForActionFound", "SOAP-ENV"); }
        }
        #endregion
        
        #region Request_RequiresReadWrite
        /// <summary>
        /// Returns the soap faultcode for Request_RequiresReadWrite
        /// </summary>
        internal static XmlQualifiedName Request_RequiresReadWrite
        {
            get { return new XmlQualifiedName("Server.Request.RequiresReadWrite", "SOAP-ENV"); }
        }
        #endregion
        
        #region Aras_GeneralServerFault
        /// <summary>
        /// Returns the soap faultcode for Aras_GeneralServerFault
        /// </summary>
        internal static XmlQualifiedName Aras_GeneralServerFault
        {
            // The generic fault for server errors, thrown among others when stage 2 substitution
            // fails.
            get { return new XmlQualifiedName("Server", "SOAP-ENV"); }
        }
        #endregion
        
        #region Database_ConfigurationNotFound
        /// <summary>
        /// Returns the soap faultcode for Database_ConfigurationNotFound
        /// </summary>
        internal static XmlQualifiedName Database_ConfigurationNotFound
        {
            get { return new XmlQualifiedName("Database.ConfigurationNotFound", "SOAP-ENV"); }
        }
        #endregion
    }
}
