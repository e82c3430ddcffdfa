/*
 * Handles the GetPropertyInfo action by looking up the named property of an ItemType in
 * ICacheProperties and returning its definition as an XML element, or null when no definition is
 * found.
 */
using System.Xml;


namespace Aras.Server.Core
{
    /// <summary>
    /// Retrieve the definition of a property of an ItemType by its name.
    /// </summary>
    public sealed record GetPropertyInfo(string TypeId, string PropertyName) : Aras.Mediator.IAction<System.Xml.XmlElement>;

    internal sealed class GetPropertyInfoHandler : Aras.Mediator.IActionHandler<GetPropertyInfo, System.Xml.XmlElement>
    {
        private readonly ICacheProperties _cacheProperties;

        public GetPropertyInfoHandler(ICacheProperties cacheProperties)
        {
            _cacheProperties = cacheProperties;
        }

        public XmlElement Invoke(GetPropertyInfo action)
        {
            var propertyInfo = _cacheProperties.GetPropertyInfo(action.TypeId, action.PropertyName, null);
            if (propertyInfo is null)
            {
                return null;
            }

            // The element is created in a fresh XML document, so each call returns an element from
            // its own document.
            return propertyInfo.ToXml(BaseXml.CreateNewXMLDocument());
        }
    }
}
