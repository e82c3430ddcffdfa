/*
 * Runs one SQL query per requested attribute and builds a map from user id to a map from attribute
 * key to the set of values found. Each row supplies a $userId$ column and a value read by the
 * attribute's selected property and type. After each attribute, every user of the World identity
 * gets an empty set for it when no row named them. For example, rows (u1,A), (u1,B) and (u2,A) for
 * key k give u1 {k:{A,B}} and u2 {k:{A}}, and a World user u3 gets {k:{}}.
 */
namespace Aras.Server.Core.AccessControl.FetchPermissions.Mac.ItemAttributes
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.AccessControl.Mandatory.Extensions;
    using Aras.Server.Core.DBClasses;

    internal class MacCurrentUserItemAttributesQuery : IQuery<MacCurrentUserItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>
    {
        private readonly IDatabase _database;
        private readonly IUserIdentityCache _userIdentityCache;

        public MacCurrentUserItemAttributesQuery(IDatabase database, IUserIdentityCache userIdentityCache)
        {
            this._database = database;
            this._userIdentityCache = userIdentityCache;
        }

        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Ask(MacCurrentUserItemAttributesQueryContext queryContext)
        {
            if (queryContext == null)
            {
                throw new ArgumentNullException("queryContext");
            }

            var result = new Dictionary<string, IReadOnlyDictionary<string, object>>();
            IReadOnlyDictionary<string, MacDerivedAttributeInfo> attributesToCollect = queryContext.AttributesToCollect;

            // With no attributes, an empty map is returned before any database call or World
            // lookup.
            if (!attributesToCollect.Any())
            {
                return result;
            }

            // The World user ids are fetched once and reused for every attribute.
            ISet<string> worldIdentityIds = this._userIdentityCache.GetUserIdsByIdentityId(SysIdentities.World);

            foreach (KeyValuePair<string, MacDerivedAttributeInfo> attributeKeyValue in attributesToCollect)
            {
                IInnovatorDataSet physicalRowList = this._database.InnDatabase.ExecuteSelectCommand(attributeKeyValue.Value.Sql);
                foreach (IInnovatorDataSet physicalRow in physicalRowList.Enumerate())
                {
                    string userId = (string)physicalRow["$userId$"];
                    var value = physicalRow.GetValueOfType(attributeKeyValue.Value.SelectedProperty, attributeKeyValue.Value.PropertyType);

                    // Per-user maps are stored as read-only. Adding a new key therefore copies the
                    // map and replaces the entry, while adding a value to an existing key changes
                    // that key's set in place.
                    if (result.TryGetValue(userId, out IReadOnlyDictionary<string, object> userAttributes))
                    {
                        // Sets built from rows use ItemAttributeHashSetComparer, so a duplicate
                        // value is kept only once.
                        if (userAttributes.TryGetValue(attributeKeyValue.Key, out object attributeData))
                        {
                            (attributeData as HashSet<object>).Add(value);
                        }
                        else
                        {
                            result[userId] = new Dictionary<string, object>(userAttributes)
                            {
                                { attributeKeyValue.Key, new HashSet<object>(new ItemAttributeHashSetComparer()) { value } }
                            };
                        }
                    }
                    else
                    {
                        result.Add(userId, new Dictionary<string, object>
                        {
                            { attributeKeyValue.Key, new HashSet<object>(new ItemAttributeHashSetComparer()) { value } }
                        });
                    }

                }

                // The empty sets added for World users use the default comparer, not
                // ItemAttributeHashSetComparer.
                foreach (string worldUserId in worldIdentityIds)
                {
                    if (result.TryGetValue(worldUserId, out IReadOnlyDictionary<string, object> worldUserIdAttributes))
                    {
                        if (!worldUserIdAttributes.ContainsKey(attributeKeyValue.Key))
                        {
                            result[worldUserId] = new Dictionary<string, object>(worldUserIdAttributes)
                            {
                                { attributeKeyValue.Key, new HashSet<object>() }
                            };
                        }
                    }
                    else
                    {
                        result.Add(worldUserId, new Dictionary<string, object>
                        {
                            { attributeKeyValue.Key, new HashSet<object>() }
                        });
                    }
                }
            }

            return result;
        }
    }
}
