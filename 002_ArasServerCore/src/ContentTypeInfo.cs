/*
 * Loads the full content type definition for one linked item type from the CMF tables into an
 * object graph held in the cache. The private constructor reads the content type row, then its
 * lifecycle states, then its element types. From there, each level queries its children with an IN
 * list built from the parent ids and attaches each child row to its parent by SOURCE_ID. Element
 * types branch into property types (with computed properties, their dependencies and
 * property-level permissions), binding types (with property bindings) and element-level
 * permissions. Every row id read is appended to _idsToUpdate, which GetGuidsItemDependsOn returns.
 */
namespace Aras.Server.Core
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Aras.Server.Core.Abstractions.Internal;
    using System.Globalization;

    internal class ContentTypeInfo : Aras.IOME.ICacheable
    {
        /// <summary>
        /// Holds the ID of each row read during construction, starting with the content type
        /// itself. Ids are kept in load order, and repeats are not removed.
        /// </summary>
        private readonly List<string> _idsToUpdate;
        /// <summary>
        /// LINKED_ITEM_TYPE from the content type row; it is resolved to an ItemTypeInfo only when
        /// GetLinkedItemType is called.
        /// </summary>
        private readonly string _linkedItemTypeId;
        /// <summary>
        /// Shared by GetItemTypeDependencies and GetKey, so the per-id key and the invalidation
        /// region belong to the same entry.
        /// </summary>
        private const string ContentTypeCacheId = "537773AB1FC74117BBEFF9765D3727B8";

        internal string Id { get; }
        internal List<ContentElementType> ContentElementTypes { get; }
        internal List<ContentLifeCycleState> ContentLifeCycleStates { get; }

        internal ItemTypeInfo GetLinkedItemType(ICacheItemType cacheItemType)
        {
            return cacheItemType.GetItemType(CriteriaType.Id, _linkedItemTypeId);
        }
		
		/// <summary>
		/// Returns a new array, so callers cannot add to the internal list.
		/// </summary>
		public string[] GetGuidsItemDependsOn()
		{
			return _idsToUpdate.ToArray();
		}
        internal static CacheItemTypeRegion GetItemTypeDependencies()
        {
            // The listed item types form the invalidation region; it names more types than the
            // tables this class reads.
            return new CacheItemTypeRegion(
                new[] { 
                    "CMFStyle", 
                    "ContentComputedProperty", 
                    "ContentComputedPropertyDependency", 
                    "ContentElementAllowedPermission", 
                    "ContentElementBindingType", 
                    "ContentElementPropertyBindingType", 
                    "ContentElementPropertyType", 
                    "ContentElementType",
                    "ContentLifeCycleState",
                    "ContentSpreadsheetView",
                    "ContentSpreadsheetViewBand",
                    "ContentSpreadsheetViewColumn",
                    "ContentSpreadsheetViewTree",
                    "cmf_ContentType",
                    "ContentTypeView",
                    "Method"
                },
                ContentTypeCacheId);
        }
        
        /// <summary>
        /// The id is the middle element, so each id passed gets its own cache entry under the same
        /// region id.
        /// </summary>
        internal static ArrayList GetKey(string id)
        {
            return new ArrayList
            {
                "ContentType",
                id,
                ContentTypeCacheId
            };
        }

        /// <summary>
        /// The id is matched against LINKED_ITEM_TYPE, not against the content type's own ID; the
        /// stored Id comes from the row that is found.
        /// </summary>
        public static ContentTypeInfo InitContentTypeInfo(string id, IInnovatorDatabase connection)
        {
            return new ContentTypeInfo(id, connection);
        }

        private ContentTypeInfo(string id, IInnovatorDatabase connection)
        {
            _idsToUpdate = new List<string>();

            // Only the current row of the result is read; no further content types for the same
            // linked item type are visited.
            IInnovatorDataSet sqlData = GetDocumentTypes(id, connection);
            Id = (string)sqlData["ID"];
            // From here on, the content type's own ID, not the incoming id, filters the lifecycle
            // states and element types.
            _idsToUpdate.Add(Id);
            _linkedItemTypeId = (string)sqlData["LINKED_ITEM_TYPE"];

            ContentLifeCycleStates = new List<ContentLifeCycleState>();
            sqlData = GetDocumentLifeCycleStates(Id, connection);

            // Each loader follows the same pattern: read the current row's columns, build the
            // object, record its id, then MoveNext until Eof. A table with no matching rows leaves
            // the list empty.
            while (!sqlData.Eof)
            {
                string currContentLifeCycleStateId = (string)sqlData["ID"];
                string currContentLifeCycleStateSourceId = (string)sqlData["SOURCE_ID"];
                string currContentLifeCycleStateLifeCycleStateId = (string)sqlData["LIFE_CYCLE_STATE_ID"];
                // Enum.Parse is case-sensitive and throws on text that names no TrackingMode
                // member.
                TrackingMode currContentLifeCycleStateStackingMode =
                    EnumControl.GetTrackingMode((string)sqlData["TRACKING_MODE"]);

                ContentLifeCycleState lcs = new ContentLifeCycleState(
                    currContentLifeCycleStateId,
                    currContentLifeCycleStateSourceId,
                    currContentLifeCycleStateLifeCycleStateId,
                    currContentLifeCycleStateStackingMode
                );

                ContentLifeCycleStates.Add(lcs);
                _idsToUpdate.Add(currContentLifeCycleStateId);
                sqlData.MoveNext();
            }

            // The list must exist before InitContentElementTypes runs, because that method adds
            // into this instance's ContentElementTypes.
            ContentElementTypes = new List<ContentElementType>();
            InitContentElementTypes(Id, connection, this);
        }

        private void InitContentElementTypes(string id, IInnovatorDatabase connection, ContentTypeInfo contentTypeInfo)
        {
            // Maps each element type ID to its object, and serves as both the IN list and the
            // parent lookup for every child loader. Dictionary.Add throws if two rows share an ID.
            var contentElementTypesDict = new Dictionary<string, ContentElementType>();
            // Rows come back ordered by SORT_ORDER, so ContentElementTypes keeps that order.
            IInnovatorDataSet sqlData = GetContentElementTypes(id, connection);

            while (!sqlData.Eof)
            {
                string currContentElementTypeId = (string)sqlData["ID"];
                string currContentElementTypeSourceId = (string)sqlData["SOURCE_ID"];
                string currContentElementTypeName = (string)sqlData["NAME"];
                // PARENT and GENERATED_TYPE go through Convert.ToString, so a NULL column yields
                // an empty string. The direct (string) casts used for the other columns throw
                // InvalidCastException on DBNull.
                string currContentElementTypeParentId = Convert.ToString(sqlData["PARENT"], CultureInfo.InvariantCulture);
                string currContentElementTypeGeneratedId = Convert.ToString(sqlData["GENERATED_TYPE"], CultureInfo.InvariantCulture);
                string currContentElementTypeDefaultPermissionId = (string)sqlData["DEFAULT_PERMISSION"];

                ContentElementType cet = new ContentElementType(
                    currContentElementTypeId,
                    currContentElementTypeSourceId,
                    currContentElementTypeName,
                    currContentElementTypeParentId,
                    currContentElementTypeGeneratedId,
                    currContentElementTypeDefaultPermissionId,
                    new List<ContentElementPropertyType>(),
                    new List<ContentElementBindingType>()
                );

                contentTypeInfo.ContentElementTypes.Add(cet);
                contentElementTypesDict.Add(currContentElementTypeId, cet);
                _idsToUpdate.Add(currContentElementTypeId);
                sqlData.MoveNext();
            }

            // The three loaders only read from the dictionary, so their order affects only the
            // order of ids in _idsToUpdate. Each one returns at once when no element types were
            // found.
            InitContentElementPropertyTypes(connection, contentElementTypesDict);
            InitContentElementBindingTypes(connection, contentElementTypesDict);
            InitContentElementAllowedPermission(connection, contentElementTypesDict);
        }

        private void InitContentElementAllowedPermission(
            IInnovatorDatabase connection,
            Dictionary<string, ContentElementType> contentElementTypesDict)
        {
            // Skipping here matters because GetDataSet would otherwise build an empty IN () list.
            if (contentElementTypesDict.Count == 0)
            {
                return;
            }

            // The IN list holds only element type ids, so every returned SOURCE_ID is a key of the
            // dictionary and the lookup below finds its parent.
            IInnovatorDataSet sqlData = GetContentElementAllowedPermission(contentElementTypesDict.Keys.ToList(), connection);
            while (!sqlData.Eof)
            {
                string currContentElementAllowedPermissionId = (string)sqlData["ID"];
                string sourceId = (string)sqlData["SOURCE_ID"];
                string currContentElementAllowedPermissionRelatedId = (string)sqlData["RELATED_ID"];

                ContentElementAllowedPermission contentElementAllowedPermission = new ContentElementAllowedPermission(
                    currContentElementAllowedPermissionId,
                    sourceId,
                    currContentElementAllowedPermissionRelatedId
                );

                contentElementTypesDict[sourceId].ContentElementAllowedPermissions.Add(contentElementAllowedPermission);
                _idsToUpdate.Add(currContentElementAllowedPermissionId);

                sqlData.MoveNext();
            }
        }

        private void InitContentElementBindingTypes(
            IInnovatorDatabase connection,
            Dictionary<string, ContentElementType> contentElementTypesDict)
        {
            if (contentElementTypesDict.Count == 0)
            {
                return;
            }
			
            // Maps each binding type ID to its object for the property binding loader, which runs
            // after this loop once every binding is present.
            var contentElementBindingTypeDict = new Dictionary<string, ContentElementBindingType>();
            IInnovatorDataSet sqlData = GetContentElementBindingTypes(contentElementTypesDict, connection);

            while (!sqlData.Eof)
            {
                string currContentElementBindingTypeId = (string)sqlData["ID"];
                string currContentElementBindingTypeSourceId = (string)sqlData["SOURCE_ID"];
                ItemDeleteBehavior currContentElementBindingTypeItemDeleteBehavior =
                    EnumControl.GetItemDeleteBehavior((string)sqlData["ITEM_DELETE_BEHAVIOR"]);
                NewRowMode currContentElementBindingTypeNewRowMode =
                    EnumControl.GetNewRowMode((string)sqlData["NEW_ROW_MODE"]);

                // True only for the exact text "1"; "0", "true" or any other string gives false.
                bool currContentElementBindingTypeReferenceRequired =
                    string.Equals((string)sqlData["REFERENCE_REQUIRED"], "1", StringComparison.Ordinal);

                string currContentElementBindingTypeReferenceType = (string)sqlData["REFERENCE_TYPE"];
                // Kept as a raw string, unlike the other mode columns, which are parsed into
                // enums.
                string currResolutionMode = (string)sqlData["RESOLUTION_MODE"];

                SynchronizationDirection currContentElementBindingTypeSynchronizationDirection =
                    EnumControl.GetSynchronizationDirection((string)sqlData["SYNCHRONIZATION_DIRECTION"]);

                TrackingMode currContentElementBindingTypeTrackingMode =
                    EnumControl.GetTrackingMode((string)sqlData["TRACKING_MODE"]);

                ContentElementBindingType contentElementBindingType = new ContentElementBindingType(
                    currContentElementBindingTypeId,
                    currContentElementBindingTypeSourceId,
                    currContentElementBindingTypeItemDeleteBehavior,
                    currContentElementBindingTypeNewRowMode,
                    currContentElementBindingTypeReferenceRequired,
                    currContentElementBindingTypeReferenceType,
                    currContentElementBindingTypeSynchronizationDirection,
                    currContentElementBindingTypeTrackingMode,
                    currResolutionMode,
                    new List<ContentElementPropertyBindingType>()
                );

                // Attached to the parent element type found through SOURCE_ID, and recorded in the
                // binding dictionary for the next level.
                contentElementTypesDict[currContentElementBindingTypeSourceId].ContentElementBindingTypes.Add(contentElementBindingType);
                contentElementBindingTypeDict.Add(currContentElementBindingTypeId, contentElementBindingType);
                _idsToUpdate.Add(currContentElementBindingTypeId);

                sqlData.MoveNext();
            }

            InitContentElementPropertyBindingType(connection, contentElementBindingTypeDict);
        }

        private void InitContentElementPropertyBindingType(
            IInnovatorDatabase connection,
            Dictionary<string, ContentElementBindingType> contentElementPropertyBindingTypeDict)
        {
            // Empty when no binding rows were found; in that case no property binding query is
            // made.
            if (contentElementPropertyBindingTypeDict.Count == 0)
            {
                return;
            }

            IInnovatorDataSet sqlData = GetContentElementPropertyBindingTypes(contentElementPropertyBindingTypeDict, connection);

            while (!sqlData.Eof)
            {
                string currContentElementPropertyBindingTypeId = (string)sqlData["ID"];
                string currContentElementPropertyBindingTypeSourceId = (string)sqlData["SOURCE_ID"];
                // Same rule as REFERENCE_REQUIRED: only "1" reads as true.
                bool currContentElementPropertyBindingTypeReadOnly = string.Equals((string)sqlData["READ_ONLY"], "1", StringComparison.Ordinal);
                string currContentElementPropertyBindingTypeReferenceTypeId = (string)sqlData["REFERENCE_TYPE_PROPERTY_ID"];
                string currContentElementPropertyBindingTypeProperty = (string)sqlData["PROPERTY"];

                ContentElementPropertyBindingType contentElementPropertyBindingType = new ContentElementPropertyBindingType(
                    currContentElementPropertyBindingTypeId,
                    currContentElementPropertyBindingTypeSourceId,
                    currContentElementPropertyBindingTypeReadOnly,
                    currContentElementPropertyBindingTypeReferenceTypeId,
                    currContentElementPropertyBindingTypeProperty
                );

                // The dictionary is keyed by binding type ID, so each property binding joins the
                // ContentElementPropertyBindingTypes of its binding type.
                contentElementPropertyBindingTypeDict[currContentElementPropertyBindingTypeSourceId].ContentElementPropertyBindingTypes.Add(contentElementPropertyBindingType);
                _idsToUpdate.Add(currContentElementPropertyBindingTypeId);

                sqlData.MoveNext();
            }
        }

        private void InitContentElementPropertyTypes(IInnovatorDatabase connection, Dictionary<string, ContentElementType> contentElementTypesDict)
        {
            if (contentElementTypesDict.Count == 0)
            {
                return;
            }
			
            var contentElementPropertyTypeDict = new Dictionary<string, ContentElementPropertyType>();
            // Rows are ordered by SORT_ORDER after the IN list, so each element type's
            // ContentElementPropertyTypes keeps that order.
            IInnovatorDataSet sqlData = GetContentElementPropertyTypes(contentElementTypesDict, connection);

            while (!sqlData.Eof)
            {
                string currContentElementPropertyTypeId = (string)sqlData["ID"];
                string currContentElementPropertyTypeSourceId = (string)sqlData["SOURCE_ID"];
                string currContentElementPropertyTypeName = (string)sqlData["NAME"];

                // Unknown DATA_TYPE text falls back to String instead of throwing.
                DocumentPropertyDataTypes currContentElementPropertyTypeDataType =
                    EnumControl.GetDocumentPropertyDataType((string)sqlData["DATA_TYPE"]);

                // A NULL DATA_LENGTH becomes null. Otherwise the boxed value is unboxed to int?,
                // which needs the column to arrive as an int; any other numeric type throws
                // InvalidCastException.
                int? currContentElementPropertyTypeLength = Convert.IsDBNull(sqlData["DATA_LENGTH"])
                    ? null
                    : (int?)sqlData["DATA_LENGTH"];

                string currContentElementPropertyTypeGeneratedId =
                    Convert.ToString(sqlData["GENERATED_TYPE"], CultureInfo.InvariantCulture);

                // Unlike the element type's DEFAULT_PERMISSION, this one goes through
                // Convert.ToString, so NULL gives an empty string instead of a cast failure.
                string currContentElementPropertyTypeDefaultPermissionId =
                    Convert.ToString(sqlData["DEFAULT_PERMISSION"], CultureInfo.InvariantCulture);

                ContentElementPropertyType contentElementPropertyType = new ContentElementPropertyType(
                    currContentElementPropertyTypeId,
                    currContentElementPropertyTypeSourceId,
                    currContentElementPropertyTypeName,
                    currContentElementPropertyTypeDataType,
                    currContentElementPropertyTypeLength,
                    currContentElementPropertyTypeGeneratedId,
                    currContentElementPropertyTypeDefaultPermissionId,
                    new List<ContentComputedProperty>()
                );

                contentElementTypesDict[currContentElementPropertyTypeSourceId].ContentElementPropertyTypes.Add(contentElementPropertyType);
                contentElementPropertyTypeDict.Add(currContentElementPropertyTypeId, contentElementPropertyType);
                _idsToUpdate.Add(currContentElementPropertyTypeId);
                sqlData.MoveNext();
            }

            // Both loaders run after the loop with the full property type dictionary, so each sees
            // every property type of every element type.
            InitContentComputedProperties(connection, contentElementPropertyTypeDict);
            InitContentElementAllowedPermissionForProperty(connection, contentElementPropertyTypeDict);
        }

        private void InitContentElementAllowedPermissionForProperty(
            IInnovatorDatabase connection,
            Dictionary<string, ContentElementPropertyType> contentElementPropertyTypeDict)
        {
            if (contentElementPropertyTypeDict.Count == 0)
            {
                return;
            }

            // Reuses the element-level query against CMF_ELEMENTALLOWEDPERMISSION, this time with
            // property type ids in the IN list, and attaches the rows to property types.
            IInnovatorDataSet sqlData = GetContentElementAllowedPermission(contentElementPropertyTypeDict.Keys.ToList(), connection);

            while (!sqlData.Eof)
            {
                string currContentElementAllowedPermissionId = (string)sqlData["ID"];
                string currContentElementAllowedPermissionSourceId = (string)sqlData["SOURCE_ID"];
                string currContentElementAllowedPermissionRelatedId = (string)sqlData["RELATED_ID"];

                ContentElementAllowedPermission contentElementAllowedPermission = new ContentElementAllowedPermission(
                   currContentElementAllowedPermissionId,
                   currContentElementAllowedPermissionSourceId,
                   currContentElementAllowedPermissionRelatedId
                );

                // Every returned SOURCE_ID is one of the dictionary keys, because the IN list was
                // built from them.
                contentElementPropertyTypeDict[currContentElementAllowedPermissionSourceId].ContentElementAllowedPermissions.Add(contentElementAllowedPermission);
                _idsToUpdate.Add(currContentElementAllowedPermissionId);

                sqlData.MoveNext();
            }
        }

        private void InitContentComputedProperties(
            IInnovatorDatabase connection,
            Dictionary<string, ContentElementPropertyType> contentElementPropertyTypeDict)
        {
            if (contentElementPropertyTypeDict.Count == 0)
            {
                return;
            }

            // Maps each computed property ID to its object, so dependencies can be attached after
            // this loop.
            var contentComputedPropertyDict = new Dictionary<string, ContentComputedProperty>();
            IInnovatorDataSet sqlData = GetContentComputedProperties(contentElementPropertyTypeDict, connection);

            while (!sqlData.Eof)
            {
                string currContentComputedPropertyId = (string)sqlData["ID"];
                string currContentComputedPropertySourceId = (string)sqlData["SOURCE_ID"];
                // Read with a direct cast, so a NULL value throws InvalidCastException.
                string currContentComputedPropertyOnClientComputeMethod = (string)sqlData["ON_CLIENT_COMPUTE_METHOD"];

                ContentComputedProperty contentComputedProperty = new ContentComputedProperty(
                    currContentComputedPropertyId,
                    currContentComputedPropertySourceId,
                    currContentComputedPropertyOnClientComputeMethod,
                    new List<ContentComputedPropertyDependency>()
                );

                contentElementPropertyTypeDict[currContentComputedPropertySourceId].ContentComputedProperties.Add(contentComputedProperty);
                contentComputedPropertyDict.Add(currContentComputedPropertyId, contentComputedProperty);
                _idsToUpdate.Add(currContentComputedPropertyId);
                sqlData.MoveNext();
            }

            // Last step of the chain: property types, then computed properties, then their
            // dependencies.
            InitContentComputedPropertyDependency(connection, contentComputedPropertyDict);
        }

        private void InitContentComputedPropertyDependency(
            IInnovatorDatabase connection,
            Dictionary<string, ContentComputedProperty> contentComputedPropertyDict)
        {
            if (contentComputedPropertyDict.Count == 0)
            {
                return;
            }

            IInnovatorDataSet sqlData = GetContentComputedPropertyDependency(contentComputedPropertyDict, connection);
            while (!sqlData.Eof)
            {
                string currContentComputedPropertyDependencyId = (string)sqlData["ID"];
                string currContentComputedPropertyDependencySourceId = (string)sqlData["SOURCE_ID"];
                // RELATED_ID is passed as the dependency's generated id argument.
                string currContentComputedPropertyDependencyGeneratedId = (string)sqlData["RELATED_ID"];

                ContentComputedPropertyDependency contentComputedPropertyDependency = new ContentComputedPropertyDependency(
                    currContentComputedPropertyDependencyId,
                    currContentComputedPropertyDependencySourceId,
                    currContentComputedPropertyDependencyGeneratedId
                );

                // Dependencies arrive ordered by SORT_ORDER, so each computed property's list
                // keeps that order.
                contentComputedPropertyDict[currContentComputedPropertyDependencySourceId].ComputedPropertyDependencies.Add(contentComputedPropertyDependency);
                _idsToUpdate.Add(currContentComputedPropertyDependencyId);

                sqlData.MoveNext();
            }
        }

        /// <summary>
        /// Takes a plain id list despite the parameter name. The text ends with IN so that
        /// GetDataSet can append the bracketed placeholders.
        /// </summary>
        private static IInnovatorDataSet GetContentElementAllowedPermission(List<string> contentElementTypesDict, IInnovatorDatabase connection)
        {
            const string queryStr = @"SELECT 
    [ID],
    [SOURCE_ID],
    [RELATED_ID]
FROM [CMF_ELEMENTALLOWEDPERMISSION]
WHERE [SOURCE_ID] IN ";

            return GetDataSet(connection, queryStr, contentElementTypesDict);
        }

        private static IInnovatorDataSet GetDocumentTypes(string id, IInnovatorDatabase connection)
        {
            // A single parameterised lookup, with the id bound as the item_ type.
            const string queryStr = 
@"SELECT 
    [ID],
    [LINKED_ITEM_TYPE]
FROM [CMF_CONTENTTYPE]
WHERE [LINKED_ITEM_TYPE]=@id";

            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, id },
            };

            return connection.ExecuteSelectCommand(queryStr, parameters);
        }

        private static IInnovatorDataSet GetContentElementTypes(string id, IInnovatorDatabase connection)
        {
            // @id holds the content type ID, and rows are ordered by SORT_ORDER.
            const string queryStr =
@"SELECT 
    [ID],
    [SOURCE_ID],
    [NAME],
    [PARENT],
    [GENERATED_TYPE],
    [DEFAULT_PERMISSION]
FROM [CMF_ELEMENTTYPE]
WHERE [SOURCE_ID]=@id ORDER BY [SORT_ORDER]";

            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, id },
            };

            return connection.ExecuteSelectCommand(queryStr, parameters);
        }

        private static IInnovatorDataSet GetContentElementPropertyTypes(Dictionary<string, ContentElementType> ids, IInnovatorDatabase connection)
        {
            const string queryStr =
@"SELECT 
    [ID],
    [SOURCE_ID],
    [NAME],
    [DATA_TYPE],
    [DATA_LENGTH],
    [GENERATED_TYPE],
    [DEFAULT_PERMISSION]
FROM [CMF_PROPERTYTYPE]
WHERE [SOURCE_ID] IN ";

            // The leading space keeps ORDER BY apart from the closing parenthesis that GetDataSet
            // appends first.
            return GetDataSet(connection, queryStr, ids.Keys, " ORDER BY [SORT_ORDER]");
        }

        private static IInnovatorDataSet GetContentElementBindingTypes(Dictionary<string, ContentElementType> ids, IInnovatorDatabase connection)
        {
            const string queryStr =
@"SELECT 
    [ID],
    [SOURCE_ID],
    [ITEM_DELETE_BEHAVIOR],
    [NEW_ROW_MODE],
    [REFERENCE_REQUIRED],
    [REFERENCE_TYPE],
    [SYNCHRONIZATION_DIRECTION],
    [TRACKING_MODE],
    [RESOLUTION_MODE]
FROM [CMF_ELEMENTBINDING]
WHERE [SOURCE_ID] IN ";

            return GetDataSet(connection, queryStr, ids.Keys);
        }

        private static IInnovatorDataSet GetContentElementPropertyBindingTypes(Dictionary<string, ContentElementBindingType> ids, IInnovatorDatabase connection)
        {
            const string queryStr =
@"SELECT 
    [ID],
    [SOURCE_ID],
    [READ_ONLY],
    [REFERENCE_TYPE_PROPERTY_ID],
    [PROPERTY]
FROM [CMF_PROPERTYBINDING]
WHERE [SOURCE_ID] IN ";

            return GetDataSet(connection, queryStr, ids.Keys);
        }

        private static IInnovatorDataSet GetContentComputedProperties(Dictionary<string, ContentElementPropertyType> ids, IInnovatorDatabase connection)
        {
            const string queryStr =
@"SELECT 
    [ID],
    [SOURCE_ID],
    [ON_CLIENT_COMPUTE_METHOD]
FROM [CMF_COMPUTEDPROPERTY]
WHERE [SOURCE_ID] IN ";

            return GetDataSet(connection, queryStr, ids.Keys);
        }

        private static IInnovatorDataSet GetContentComputedPropertyDependency(Dictionary<string, ContentComputedProperty> ids, IInnovatorDatabase connection)
        {
            const string queryStr =
@"SELECT 
    [ID],
    [SOURCE_ID],
    [RELATED_ID]
FROM [CMF_COMPUTEDPROPERTYDEPENDENCY]
WHERE [SOURCE_ID] IN ";

            // Appended directly after the closing parenthesis of the IN list.
            return GetDataSet(connection, queryStr, ids.Keys, "ORDER BY [SORT_ORDER]");
        }

        private static IInnovatorDataSet GetDocumentLifeCycleStates(string id, IInnovatorDatabase connection)
        {
            // No ordering is given, so lifecycle states come back in whatever order the database
            // returns.
            const string queryStr =
@"SELECT 
    [ID],
    [SOURCE_ID],
    [LIFE_CYCLE_STATE_ID],
    [TRACKING_MODE]
FROM [CMF_DOCUMENTLIFECYCLESTATE]
WHERE [SOURCE_ID]=@id";

            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection
            {
                { "@id", InnovatorDataType.item_, id },
            };

            return connection.ExecuteSelectCommand(queryStr, parameters);
        }

        private static IInnovatorDataSet GetDataSet(IInnovatorDatabase connection, string sql, ICollection<string> ids, string orderByPart = null)
        {
            StringBuilder query = new StringBuilder();
            query.Append(sql);
            query.Append('(');

            InnovatorDBCommandParameterCollection parameters = new InnovatorDBCommandParameterCollection();
            int i = 0;
            foreach (string id in ids)
            {
                // The comma goes only before the second and later placeholders.
                if (i != 0)
                {
                    query.Append(", ");
                }

                // Names are unique within one call because i counts up from zero.
                string key = "@id" + i;
                query.Append(key);
                parameters.Add(key, InnovatorDataType.item_, id);
                i++;
            }

            query.Append(')');

            // A null or empty suffix adds nothing.
            if (!string.IsNullOrEmpty(orderByPart))
            {
                query.Append(orderByPart);
            }

            return connection.ExecuteSelectCommand(query.ToString(), parameters);
        }
    }
}
