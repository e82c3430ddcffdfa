/*
 * Handles the GetAllowedXProperties action by asking IXProperties for the ItemType's allowed
 * xProperties, with the flag set to false, and returning each one as an XML element.
 */
using System.Xml;


namespace Aras.Server.Core
{
    /// <summary>
    /// Retrieve all X-Properties that are allowed for a ItemType.
    /// </summary>
    public sealed record GetAllowedXProperties(string TypeId) : Aras.Mediator.IAction<IEnumerable<System.Xml.XmlElement>>;

    internal sealed class GetAllowedXPropertiesHandler : Aras.Mediator.IActionHandler<GetAllowedXProperties, IEnumerable<System.Xml.XmlElement>>
    {
        private readonly IXProperties _xProperties;

        public GetAllowedXPropertiesHandler(IXProperties xProperties)
        {
            _xProperties = xProperties;
        }
        
        /// <summary>
        /// Each property is serialized into its own new XML document, and the Select is lazy, so
        /// serialization happens only as the caller enumerates.
        /// </summary>
        public IEnumerable<XmlElement> Invoke(GetAllowedXProperties action)
        {
            return _xProperties.GetAllowedXProperties(action.TypeId, false)
                .Select(p => p.ToXml(BaseXml.CreateNewXMLDocument()));
        }
    }
}
