/*
 * Answers id-generation requests by writing identifiers from the guid module into a fresh
 * Envelope/Body/Result response, replacing anything outDom held.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class SoapGuid : ISoapGuid
    {
        private readonly IGuidModule _guidModule;

        public SoapGuid(IGuidModule guidModule)
        {

            _guidModule = guidModule;
        }

        /// <summary>
        /// Writes one new id as the text of Result/id.
        /// </summary>
        public void GenerateNewGuid(XmlDocument outDom)
        {
            ((XmlElement)Soap.MakeBordersImplementation(outDom).AppendChild(outDom.CreateElement("id")))
                .InnerText = _guidModule.NewId();
        }

        /// <summary>
        /// Reads quantity from the first Item in inDom that carries that attribute. A missing
        /// attribute, text that fails conversion (mapped to -1) or a negative number raises a
        /// general server fault quoting the raw text, while zero is passed on. The module's
        /// returned string is stored as the text of Result/ids.
        /// </summary>
        public void GenerateNewGuidEx(XmlDocument inDom, XmlDocument outDom)
        {
            var quantityAttribute = (XmlAttribute)inDom.SelectSingleNode("//Item/@quantity");

            if (quantityAttribute == null)
            {
                throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, "GenerateNewGUIDEx error: No quantity attribute specified.");
            }
            long quantity;
            string quantityString = quantityAttribute.InnerText;
            try
            {
                quantity = Aras.VisualBasic.CompilerServices.Conversions.ToLong(quantityString);
            }
            catch (Exception)
            {
                quantity = -1;
            }

            if (quantity < 0)
            {
                string errMessage = "GenerateNewGUIDEx error: Wrong quantity specified (" + quantityString + ").";
                throw new InnovatorServerException(FaultCodes.Aras_GeneralServerFault, errMessage);
            }

            string relationship = _guidModule.GenerateNewGuidEx(quantity);

            ((XmlElement)Soap.MakeBordersImplementation(outDom).AppendChild(outDom.CreateElement("ids")))
                .InnerText = relationship;
        }

    }
}
