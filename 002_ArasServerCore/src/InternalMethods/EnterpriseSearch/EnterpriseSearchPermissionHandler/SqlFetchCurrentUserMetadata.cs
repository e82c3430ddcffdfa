/*
 * Collects, per user ID, the values of MAC derived user attributes by running one SQL query per
 * attribute and grouping rows by their $userId$ column into value sets. After each attribute's
 * rows, every World user is given that attribute key, with an empty set if no row named them, so
 * each user ends up with every collected key. Values are converted by the attribute's declared
 * type, with booleans read from '1'/'0' strings and DateTime values marked as UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.Server.Core.AccessControl.Mandatory;
using Aras.Server.Core.AccessControl.Mandatory.Queries;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.EnterpriseSearch.EnterpriseSearchPermissionHandler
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

            var result = new Dictionary<string, IReadOnlyDictionary<string, object>>();

            var attributesToCollect = queryContext.AttributesToCollect;
            // With nothing to collect no query runs and World users get no entries either.
            if (!attributesToCollect.Any())
            {
                return result;
            }

            var innDatabase = _database.InnDatabase;

            // Loaded once and used after each attribute to give every World user that attribute's
            // key.
            var worldUserIds = _userIdentityCache.GetUserIdsByIdentityId(SysIdentities.World);

            foreach (var attribute in attributesToCollect)
            {
                var resultDataSets = innDatabase.ExecuteSelectCommand(attribute.Value.Sql).Enumerate();

                foreach (var resultDataSet in resultDataSets)
                {
                    var userId = (string)resultDataSet["$userId$"];
                    var value = GetValue(resultDataSet, attribute.Value.SelectedProperty, attribute.Value.PropertyType);
                    if (value is DateTime dateTime)
                    {
                        // Data by default is stored as UTC
                        value = DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                    }

                    // Example: rows (u1, A), (u1, B), (u2, A) for attribute dept give u1 dept {A,
                    // B} and u2 dept {A}; a World user u3 with no row gets dept as an empty set.
                    if (result.TryGetValue(userId, out var itemValues))
                    {
                        // Every set stored under a key here is a HashSet created in this method,
                        // so the cast yields the set to add to; equal values collapse according to
                        // ItemAttributeHashSetComparer.
                        if (itemValues.TryGetValue(attribute.Key, out var itemValueUsers))
                        {
                            (itemValueUsers as HashSet<object>).Add(value);
                        }
                        else
                        {
                            // The inner map is stored as read-only, so adding a new attribute key
                            // means copying the user's entries into a new dictionary and replacing
                            // it.
                            result[userId] = new Dictionary<string, object>(itemValues.ToDictionary(kv => kv.Key, kv => kv.Value))
                            {
                                {
                                    attribute.Key,
                                    new HashSet<object>(new ItemAttributeHashSetComparer())
                                    {
                                        value
                                    }
                                }
                            };
                        }
                    }
                    else
                    {
                        result.Add(userId, new Dictionary<string, object>
                        {
                            {
                                attribute.Key,
                                new HashSet<object>(new ItemAttributeHashSetComparer())
                                {
                                    value
                                }
                            }
                        });
                    }
                }

                // Runs after all rows of this attribute, so existing sets are left as they are and
                // only missing keys get an empty set.
                foreach (var worldUserId in worldUserIds)
                {
                    if (result.TryGetValue(worldUserId, out var itemValues))
                    {
                        if (!itemValues.ContainsKey(attribute.Key))
                        {
                            result[worldUserId] = new Dictionary<string, object>(itemValues.ToDictionary(kv => kv.Key, kv => kv.Value))
                            {
                                {
                                    attribute.Key,
                                    new HashSet<object>()
                                }
                            };
                        }
                    }
                    else
                    {
                        result.Add(
                            worldUserId,
                            new Dictionary<string, object>
                            {
                                {
                                    attribute.Key,
                                    new HashSet<object>()
                                }
                            });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Booleans are read as strings with "0" as the default argument, so only "1" yields true;
        /// other types call IInnovatorDataSet.GetValue&lt;T&gt;(string) through reflection with the
        /// declared type, and the result is null if that overload is not found.
        /// </summary>
        private static object GetValue(IInnovatorDataSet resultDataSet, string propName, Type type)
        {
            if (type == typeof(bool))
            {
                return (string)resultDataSet[propName, "0"] == "1";
            }

            return typeof(IInnovatorDataSet)
                .GetMethod(nameof(IInnovatorDataSet.GetValue), new[] { typeof(string) })
                ?.MakeGenericMethod(type)
                .Invoke(resultDataSet, new object[] { propName });
        }
    }

    /// <summary>
    /// Carries the attributes to collect, keyed by attribute name; each entry supplies the SQL, the
    /// selected column and the value type.
    /// </summary>
    internal class MacCurrentUserItemAttributesQueryContext
    {
        public IReadOnlyDictionary<string, MacDerivedAttributeInfo> AttributesToCollect { get; }

        public MacCurrentUserItemAttributesQueryContext(IReadOnlyDictionary<string, MacDerivedAttributeInfo> attributesToCollect)
        {
            AttributesToCollect = attributesToCollect;
        }
    }
}
