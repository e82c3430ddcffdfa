/*
 * Holds four interval settings as raw attribute strings from one configuration node, without
 * parsing or validating them. A null node or an absent attribute leaves the matching property
 * null. The properties are virtual and get-only. The protected constructor lets a subclass start
 * with all of them null and supply values by overriding.
 */
using System.Xml;
using System.Xml.XPath;

namespace Aras.Server.Core.Configuration.ConfigSections;

internal class IdentityListManagementConfig
{

    public virtual string LastActivityTimeUpdateInterval
    {
        get;
    }

    public virtual string DbRecordExpirationInterval
    {
        get;
    }

    public virtual string CacheRecordExpirationInterval
    {
        get;
    }

    public virtual string ExpiredRecordsCleanupInterval
    {
        get;
    }

    protected IdentityListManagementConfig()
    {

    }

    public IdentityListManagementConfig(XmlNode xmlConfig)
    {
        if (xmlConfig == null)
        {
            return;
        }

        LastActivityTimeUpdateInterval = GetAttributeValue("LastActivityTimeUpdateInterval", xmlConfig);
        // Attribute lookup is case-sensitive, and this attribute is spelled
        // DBRecordExpirationInterval, unlike the property.
        DbRecordExpirationInterval = GetAttributeValue("DBRecordExpirationInterval", xmlConfig);
        CacheRecordExpirationInterval = GetAttributeValue("CacheRecordExpirationInterval", xmlConfig);
        ExpiredRecordsCleanupInterval = GetAttributeValue("ExpiredRecordsCleanupInterval", xmlConfig);
    }

    private static string GetAttributeValue(string attributeName, XmlNode xmlNode)
    {
        return xmlNode.Attributes?[attributeName]?.Value;
    }
}
