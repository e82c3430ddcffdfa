using System;
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Reads identities and user aliases from the database. Creator, Owner and Manager are
    /// resolved against the item they are asked for.
    /// </summary>
    internal class IdentityModule : IIdentityModule
    {
        private readonly IDatabase _database;
        private readonly ILogonUserInfo _logonUserInfo;

        public IdentityModule(IDatabase database, ILogonUserInfo logonUserInfo)
        {
            _database = database;
            _logonUserInfo = logonUserInfo;
        }

        public string GetIdentityIdByName(string name)
        {
            var db = _database.InnDatabase;
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@name", InnovatorDataType.string_, name }
            };
            var rs = db.ExecuteSelectCommand("SELECT [id] FROM " + db.GetTableName("IDENTITY") + " WHERE [name]=@name", parameters);
            return rs.Eof ? null : rs["id"]?.ToString();
        }

        /// <summary>
        /// The first alias identity of the user, or null when the user has none.
        /// </summary>
        public string GetIdentityIdByUserId(string userId)
        {
            var aliases = GetAliases(userId);
            return aliases.Count == 0 ? null : aliases[0];
        }

        public string GetUserAliases(string userId)
        {
            return string.Join(",", GetAliases(string.IsNullOrEmpty(userId) ? _logonUserInfo.ArasUserId : userId));
        }

        /// <summary>
        /// Creator stands for the alias identity of the item's creator, Owner and Manager for the
        /// identities the item names as owner and manager. When the item names none, the name comes
        /// back unchanged.
        /// </summary>
        public string GetSystemIdentity(string identityName, XmlElement item)
        {
            string identityId;
            if (string.Equals(identityName, "Creator", StringComparison.Ordinal))
            {
                identityId = GetIdentityIdByUserId(ItemProperty(item, "created_by_id"));
            }
            else if (string.Equals(identityName, "Owner", StringComparison.Ordinal))
            {
                identityId = ItemProperty(item, "owned_by_id");
            }
            else if (string.Equals(identityName, "Manager", StringComparison.Ordinal))
            {
                identityId = ItemProperty(item, "managed_by_id");
            }
            else
            {
                return identityName;
            }

            if (string.IsNullOrEmpty(identityId))
            {
                return identityName;
            }

            var db = _database.InnDatabase;
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, identityId }
            };
            var rs = db.ExecuteSelectCommand("SELECT [name] FROM " + db.GetTableName("IDENTITY") + " WHERE [id]=@id", parameters);
            return rs.Eof ? identityName : rs["name"]?.ToString();
        }

        private IList<string> GetAliases(string userId)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(userId))
            {
                return result;
            }

            var db = _database.InnDatabase;
            var parameters = new InnovatorDBCommandParameterCollection
            {
                { "@user_id", InnovatorDataType.item_, userId }
            };
            var rs = db.ExecuteSelectCommand("SELECT [related_id] FROM " + db.GetTableName("ALIAS") + " WHERE [source_id]=@user_id", parameters);
            while (!rs.Eof)
            {
                result.Add(rs["related_id"]?.ToString());
                rs.MoveNext();
            }

            return result;
        }

        /// <summary>
        /// The value of a property of the item, or null when the item or the property is absent.
        /// </summary>
        private static string ItemProperty(XmlElement item, string propertyName)
        {
            var value = item?.SelectSingleNode(propertyName)?.InnerText;
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
