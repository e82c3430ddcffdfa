using System.Xml;
using Aras.Cryptography;

namespace Aras.Server.Core
{
  internal static class XmlElementExtensions
  {
    /// <summary>
    /// Get decrypted attribute value of XmlElement object.
    /// </summary>
    /// <param name="element">XmlElement object instance.</param>
    /// <param name="attributeName">Attribute name.</param>
    /// <returns>Decrypted attribute value.</returns>
    internal static string GetDecryptedAttribute(this XmlElement element, string attributeName)
    {      
      string attributeValue = element.GetAttribute(attributeName);
      return ConfigDecryption.Decrypt(attributeValue);
    }
  }
}
