/*
 * Builds a fresh map from user id to attribute key to the set of that attribute's values for the
 * user. Ask runs each attribute's SQL and reads a $userId$ column and a typed property value from
 * every row. It adds each value to that user's set, creating maps and sets the first time it sees
 * them. It then gives each user of the World identity an empty set for any attribute that produced
 * no rows for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Extensions;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler.Mac.ItemAttributes
{
    internal class MacCurrentUserItemAttributesQuery : IQuery<MacCurrentUserItemAttributesQueryContext, IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>>>
    {
        private readonly IDatabase _database;
        private readonly IUserIdentityCache _userIdentityCache;
        public MacCurrentUserItemAttributesQuery(IDatabase database, IUserIdentityCache userIdentityCache)
        {
            _database = database;
            _userIdentityCache = userIdentityCache;
        }

        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> Ask(MacCurrentUserItemAttributesQueryContext queryContext)
        {
            if (queryContext == null)
            {
                throw new ArgumentNullException(nameof(queryContext));
            }

            Dictionary<string, IReadOnlyDictionary<string, object>> userIdToCollectedAttributesDictionary = new Dictionary<string, IReadOnlyDictionary<string, object>>();

            IReadOnlyDictionary<string, MacDerivedAttributeInfo> attributesToCollect = queryContext.AttributesToCollect;
            // Nothing to collect: the empty map is returned before identities or the database are
            // touched.
            if (!attributesToCollect.Any())
            {
                return userIdToCollectedAttributesDictionary;
            }

            // World users are fetched once and reused to fill gaps for every attribute.
            ISet<string> allUserIds = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.World);
            foreach (KeyValuePair<string, MacDerivedAttributeInfo> idAndAttribute in attributesToCollect)
            {
                IInnovatorDataSet innDataSet = _database.InnDatabase.ExecuteSelectCommand(idAndAttribute.Value.Sql);
                foreach (IInnovatorDataSet innDataSetForPropertyValue in innDataSet.Enumerate())
                {
                    string userId = (string)innDataSetForPropertyValue["$userId$"];
                    object attributeValue = innDataSetForPropertyValue.GetValueOfType(idAndAttribute.Value.SelectedProperty, idAndAttribute.Value.PropertyType);

                    // Stored maps are read-only, so adding a new key rebuilds the user's map as a
                    // copy plus the new key instead of mutating it.
                    if (userIdToCollectedAttributesDictionary.TryGetValue(userId, out IReadOnlyDictionary<string, object> attributes))
                    {
                        // An existing set is mutated in place, and ItemAttributeHashSetComparer
                        // decides duplicates: rows (u1, x), (u1, x), (u1, y) leave u1's set
                        // holding x and y.
                        if (!attributes.TryGetValue(idAndAttribute.Key, out object existingAttribteValue))
                        {                            
                            userIdToCollectedAttributesDictionary[userId] = new Dictionary<string, object>(attributes.ToDictionary(kv => kv.Key, kv => kv.Value))
                            {
                                { idAndAttribute.Key, new HashSet<object>(new ItemAttributeHashSetComparer()) { attributeValue } }
                            };
                        }
                        else
                        {
                            (existingAttribteValue as HashSet<object>).Add(attributeValue);
                        }
                    }
                    else
                    {                        
                        // First row for this user: a new map holding only this attribute's
                        // one-value set.
                        userIdToCollectedAttributesDictionary.Add(
                            userId,
                            new Dictionary<string, object>(){ { idAndAttribute.Key, new HashSet<object>(new ItemAttributeHashSetComparer()) { attributeValue } } });
                    }
                }

                // Runs after each attribute's rows: with World users u1 and u2 and rows only for
                // u1, u2 gets an empty set and u1 is untouched.
                foreach (string userId in allUserIds)
                {
                    if (userIdToCollectedAttributesDictionary.TryGetValue(userId, out IReadOnlyDictionary<string, object> attributes))
                    {
                        if (!attributes.ContainsKey(idAndAttribute.Key))
                        {
                            userIdToCollectedAttributesDictionary[userId] = new Dictionary<string, object>(attributes.ToDictionary(kv => kv.Key, kv => kv.Value))
                            {
                                { idAndAttribute.Key, new HashSet<object>() }
                            };
                        }
                    }
                    else
                    {
                        userIdToCollectedAttributesDictionary.Add(
                            userId,
                            new Dictionary<string, object>() { { idAndAttribute.Key, new HashSet<object>() } });
                    }
                }
            }

            // Users returned by the SQL but not in World keep their entries too.
            return userIdToCollectedAttributesDictionary;
        }
    }
}
