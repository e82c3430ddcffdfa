/*
 * Holds a signed notification payload, made of a content string and its signature, and builds it
 * from XML whose root is SecureGetUpdateInfo2Result in the notifications namespace.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Aras.Common.Service
{
    [Serializable]
    [XmlRoot("SecureGetUpdateInfo2Result", Namespace = "http://www.aras.com/Notifications")]
    public class UpdateInfo
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(UpdateInfo));
        private string _pContent;
        private string _pSignature;

        public string content
        {
            get { return _pContent; }
            set { _pContent = value; }
        }

        public string signature
        {
            get { return _pSignature; }
            set { _pSignature = value; }
        }

        /// <summary>
        /// Reuses one static serializer and prohibits DTD processing, so input that carries a
        /// DOCTYPE fails to deserialize instead of being expanded.
        /// </summary>
        internal static UpdateInfo Deserialize(string xml)
        {
            var settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;

            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                return (UpdateInfo)Serializer.Deserialize(reader);
            }
        }
    }
}
