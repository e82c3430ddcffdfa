/*
 * Turns database failures raised while an item is saved into user-facing
 * InnovatorServerExceptions, and hides raw SQL Server details when the SqlErrors operating
 * parameter asks for it. TryGetValidException first handles unique constraint and unique index
 * violations, using the item type, id, XML and lookup services given to the constructor. If that
 * yields nothing and SQL errors are hidden, KnownSqlExceptionsFactory maps the nested SqlException
 * to an InnovatorDatabaseException subtype, and NormalizeNewExceptionType picks a handler that
 * builds the message from the same inputs. A handler returns null when a context value it reads is
 * missing, which tells the caller that no normalized exception exists. GetResponseExceptionForUser
 * is a separate static path that replaces any exception carrying a SqlException with a hidden
 * message and, when warnings are logged, a log entry id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Constants = Aras.Server.Core.Constants;

namespace Aras.Server.Core
{
    internal class ExceptionNormalizer : IExceptionNormalizer
    {
        /// <summary>
        /// The item id, item type, item XML and the services below describe the item whose save
        /// failed. Any of them may be null, and a handler that needs a missing one returns null
        /// instead of building a message.
        /// </summary>
        private readonly string _inputItemId;
        private readonly ItemTypeInfo _inputItemType;
        private readonly IGetItem _getItem;
        private readonly ICacheProperties _cacheProperties;
        private readonly IXProperties _xProperties;
        private readonly IErrorLookup _errorLookup;
        private readonly IInnovatorServerConfig _serverConfig;
        private readonly ISecurityPermissions _securityPermissions;
        private readonly XmlElement _inputItemDom;
        /// <summary>
        /// Only the unique index handler uses this connection, to read index definitions from the
        /// SQL Server catalog.
        /// </summary>
        private readonly IInnovatorDatabase _connection;

        internal ExceptionNormalizer(IErrorLookup errorLookup, IInnovatorServerConfig serverConfig, ISecurityPermissions securityPermissions, string inputItemId = null, ItemTypeInfo inputItemType = null, XmlElement inputItemDom = null, ICacheProperties cacheProperties = null, IGetItem getItem = null, IInnovatorDatabase connection = null, IXProperties xProperties = null)
        {
            _inputItemId = inputItemId;
            _inputItemType = inputItemType;
            _inputItemDom = inputItemDom;
            _getItem = getItem;
            _cacheProperties = cacheProperties;
            _xProperties = xProperties;
            _errorLookup = errorLookup;
            _connection = connection;
            _serverConfig = serverConfig;
            _securityPermissions = securityPermissions;
        }

        /// <summary>
        /// Forwards to the internal overload, which code in the assembly can also call without
        /// casting to the interface.
        /// </summary>
        bool IExceptionNormalizer.TryGetValidException(InnovatorServerException exception, out Exception normalizedException)
        {
            return TryGetValidException(exception, out normalizedException);
        }

        /// <summary>
        /// Returns true when a replacement exception was produced. Example: with SqlErrors set to
        /// Hide and a unique constraint violation but no item XML, the constraint handler returns
        /// null, so the known-SQL-exception mapping is tried next. With SqlErrors set to Show the
        /// same case returns false, and the caller keeps the original exception.
        /// </summary>
        internal bool TryGetValidException(InnovatorServerException exception, out Exception normalizedException)
        {
            normalizedException = null;
            // Read once, so every handler in this call applies the same show or hide decision.
            bool showSqlErrors = DoShowSqlErrors(_serverConfig, _securityPermissions);

            switch (exception)
            {
                case DBUniqueConstraintViolationException _:
                    normalizedException = HandleDbUniqueConstraintViolation(exception, showSqlErrors);
                    break;
                // Unlike the constraint handler, this handler may return the original exception
                // unchanged, and that still counts as success.
                case DBUniqueIndexViolationException _:
                    normalizedException = HandleDbUniqueIndexViolation(exception, showSqlErrors);
                    break;
                default:
                    normalizedException = normalizedException;
                    break;
            }
            // The generic mapping runs only when SQL errors are hidden; when they are shown,
            // unhandled exceptions pass through with their original SQL text.
            if (normalizedException == null && !showSqlErrors)
            {
                // TryGetNewExceptionType receives the first SqlException found below this
                // exception, or null when the inner chain has none.
                if (KnownSqlExceptionsFactory.TryGetNewExceptionType(GetInnerSqlException(exception), out InnovatorDatabaseException newExceptionType))
                {
                    normalizedException = NormalizeNewExceptionType(newExceptionType, exception);
                }
            }
            return normalizedException != null;
        }

        /// <summary>
        /// Picks a message builder by the subtype the SQL error was mapped to. An unlisted subtype
        /// yields null, so TryGetValidException reports failure.
        /// </summary>
        internal Exception NormalizeNewExceptionType(
            InnovatorDatabaseException newExceptionType,
            InnovatorServerException initialException)
        {
            Exception result;
            switch (newExceptionType)
            {
                case RequiredXPropertyConstraintViolationException _:
                    result = HandleRequiredXPropertyConstraintViolation(initialException);
                    break;
                case PropertyTypeInvalidForUseAsIndexException _:
                    result = HandlePropertyTypeInvalidForUseAsIndex();
                    break;
                case AllowedSqlException _:
                    result = HandleAllowedSqlException(initialException);
                    break;
                case DBStringOrBinaryDataViolationException _:
                    result = HandleDbStringOrBinaryDataViolation();
                    break;
                case RequiredPropertyViolationException _:
                    result = HandleRequiredPropertyViolation();
                    break;
                case DuplicatedPropertyNameViolationException _:
                    result = HandleDuplicatedPropertyNameViolation();
                    break;
                case PropertyTypeChangeIsIncompatibleException _:
                    result = HandlePropertyTypeChangeIsIncompatibleException();
                    break;
                default:
                    result = null;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Reads the SqlErrors operating parameter, which defaults to Show, and treats any value
        /// outside Show, ShowAdminOnly and Hide as Show. The comparison is case-sensitive, so a
        /// value such as "hide" shows errors. ShowAdminOnly returns true only for a user with a
        /// root or admin identity, and Hide always returns false.
        /// </summary>
        internal static bool DoShowSqlErrors(IInnovatorServerConfig serverConfig, ISecurityPermissions securityPermissions)
        {
            string[] validSqlErrorSettingsOptions = new[] { "Show", "ShowAdminOnly", "Hide" };
            var sqlErrorsSetting = (string)serverConfig.GetOperatingParameter("SqlErrors", "Show");
            if (!validSqlErrorSettingsOptions.Contains(sqlErrorsSetting))
            {
                sqlErrorsSetting = "Show";
            }
            return sqlErrorsSetting == "Show" || (sqlErrorsSetting == "ShowAdminOnly" && securityPermissions.UserHasRootOrAdminIdentity());
        }

        /// <summary>
        /// When errors are shown, the original exception becomes the inner exception as it is.
        /// Otherwise it is replaced by a lookup message that carries only the SQL error number, or
        /// 0 when no SqlException is nested.
        /// </summary>
        private InnovatorServerException GetInnerException(InnovatorServerException originalException, bool showSqlErrors)
        {
            SqlException sqlException = GetInnerSqlException(originalException);
            if (showSqlErrors)
            {
                return originalException;
            }
            var sqlErrorNumber = sqlException?.Number ?? default;
            return new InnovatorServerException(_errorLookup.Lookup("Aras.Server.Core.SqlExceptionOccurred_HiddenInnerException", sqlErrorNumber.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Builds a PropertiesAreNotUniqueException that lists every keyed property of the item
        /// type with the value sent for it in the item XML.
        /// </summary>
        private InnovatorServerException HandleDbUniqueConstraintViolation(
            InnovatorServerException exception,
            bool showSqlErrors)
        {
            // All five context values are needed; a null in any of them returns null, so
            // TryGetValidException can fall back to the generic mapping.
            if (_inputItemType == null || _inputItemId == null || _inputItemDom == null || _cacheProperties == null || _getItem == null)
            {
                return null;
            }
            PropertiesList properties = _inputItemType.GetProperties(_cacheProperties);
            var keyPropertiesDetails = new List<FailedPropertyDetails>(properties.Count);
            // Properties are walked from last to first, so the details list the keyed properties
            // in the reverse of their order in the properties list.
            for (int i = properties.Count - 1; i >= 0; i--)
            {
                PropertyInfo propertyInfo = properties[i];
                if (propertyInfo.IsKeyed)
                {
                    keyPropertiesDetails.Add(new FailedPropertyDetails(propertyInfo, BaseXml.GetNodeElement(_inputItemDom, propertyInfo.Name)));
                }
            }
            // This call also passes the item type label, which the index handler's call does not.
            var failedItemDetails = new FailedItemDetails(_inputItemType.Name, _inputItemType.Label, CriteriaType.Id, _inputItemId,
                keyPropertiesDetails.ToArray(), _inputItemDom);
            return ServerExceptionFactory.Create(_errorLookup, typeof(PropertiesAreNotUniqueException), failedItemDetails, GetInnerException(exception, showSqlErrors), _getItem);
        }

        /// <summary>
        /// Finds which unique index was hit by looking for its name in single quotes inside the
        /// inner exception's message, then reports the index columns as the non-unique properties.
        /// </summary>
        private InnovatorServerException HandleDbUniqueIndexViolation(
            InnovatorServerException exception,
            bool showSqlErrors)
        {
            if (_inputItemType == null || _inputItemId == null || _inputItemDom == null || _cacheProperties == null || _getItem == null || _connection == null)
            {
                return null;
            }
            // With no inner message there is no index name to match, so the original exception is
            // returned.
            string innerExceptionMessage = exception.InnerException?.Message;
            if (string.IsNullOrEmpty(innerExceptionMessage))
            {
                return exception;
            }
            // InstanceData is passed as the table name. Example: for a message naming 'IX_AB', the
            // quoted search text 'IX_A' does not match, because a quote must follow the name; only
            // IX_AB is selected.
            DbIndex violatedUniqueIndex = GetIndexesByTable(_inputItemType.InstanceData)
                .FirstOrDefault(i => innerExceptionMessage.Contains("'" + i.Name + "'"));
            if (violatedUniqueIndex == null)
            {
                return exception;
            }
            // Each index column is resolved to a property of the item type by column name, and its
            // value is read from the item XML under the property's name.
            FailedPropertyDetails[] keyPropertiesDetails = violatedUniqueIndex.Columns
                .Select(column =>
                {
                    PropertyInfo property = _inputItemType.GetProperty(_cacheProperties, column);
                    return new FailedPropertyDetails(property, BaseXml.GetNodeElement(_inputItemDom, property.Name));
                })
                .ToArray();
            var failedItemDetails = new FailedItemDetails(_inputItemType.Name, CriteriaType.Id, _inputItemId,
                keyPropertiesDetails, _inputItemDom);
            return ServerExceptionFactory.Create(_errorLookup, typeof(PropertiesAreNotUniqueException), failedItemDetails, GetInnerException(exception, showSqlErrors), _getItem);
        }

        /// <summary>
        /// Runs a catalog query for every index on the table, unique or not, except those that back
        /// unique constraints. The rows are grouped into one DbIndex per index name, with columns
        /// in row order. The dictionary lives for one call only, so each call queries the database
        /// again.
        /// </summary>
        private ICollection<DbIndex> GetIndexesByTable(string tableName)
        {
            var dbIndexesCache = new Dictionary<string, DbIndex>();
            var tableNameParameter = new InnovatorDBCommandParameterCollection
            {
                { "@table_name", InnovatorDataType.string_, tableName }
            };

            using (var dataSet = _connection.ExecuteSelectCommand(
                @"
SELECT IndexName = ind.name, ColumnName = col.name FROM sys.indexes ind
INNER JOIN sys.index_columns ic ON  ind.object_id = ic.object_id and ind.index_id = ic.index_id
INNER JOIN sys.columns col ON ic.object_id = col.object_id and ic.column_id = col.column_id
INNER JOIN sys.tables t ON ind.object_id = t.object_id
WHERE t.name = @table_name AND ind.is_unique_constraint = 0", tableNameParameter))
            {
                // The query returns one row per index column. The first row of an index creates
                // its entry, and later rows append columns to it.
                while (!dataSet.Eof)
                {
                    string indexName = dataSet["IndexName"].ToString();
                    string columnName = dataSet["ColumnName"].ToString();
                    if (!dbIndexesCache.ContainsKey(indexName))
                    {
                        dbIndexesCache.Add(indexName, new DbIndex { Name = indexName });
                    }
                    dbIndexesCache[indexName].Columns.Add(columnName);
                    dataSet.MoveNext();
                }
            }
            return dbIndexesCache.Values;
        }

        /// <summary>
        /// Replaces any exception that has a SqlException at the top or anywhere in its inner chain
        /// with a generic message, unless SQL errors are shown to this user.
        /// </summary>
        internal static Exception GetResponseExceptionForUser(Exception serverException, IGuidModule guid, Microsoft.Extensions.Logging.ILogger logger, IErrorLookup errorLookup, IInnovatorServerConfig serverConfig, ISecurityPermissions securityPermissions)
        {
            SqlException sqlException = serverException as SqlException ?? GetInnerSqlException(serverException);

            if (sqlException == null || DoShowSqlErrors(serverConfig, securityPermissions))
            {
                return serverException;
            }

            string exceptionString = "Aras.Server.Core.SqlExceptionOccurred_Hidden_LogsOff";
            string logId = null;
            // When warnings are logged, the full SqlException is written with a new log entry id,
            // and the user message includes that id so the hidden details can be found in the log.
            // Otherwise the message without an id is used and logId stays null.
            if (logger.IsEnabled(LogLevel.Warning))
            {
                exceptionString = "Aras.Server.Core.SqlExceptionOccurred_Hidden_LogsOn";
                logId = guid.NewId();
                logger.LogWarning(sqlException, "LogEntryID = {LogEntryId}", logId);
            }

            return new InnovatorServerException(
                errorLookup.Lookup(exceptionString, sqlException.Number.ToString(CultureInfo.InvariantCulture), logId));
        }

        /// <summary>
        /// Walks the inner exception chain and returns the first SqlException below the given
        /// exception. The given exception itself is never checked, which is why
        /// GetResponseExceptionForUser tests it with "as" first.
        /// </summary>
        private static SqlException GetInnerSqlException(Exception serverException)
        {
            while (serverException.InnerException != null)
            {
                if (serverException.InnerException is SqlException innerSqlException)
                {
                    return innerSqlException;
                }
                serverException = serverException.InnerException;
            }
            return null;
        }

        private InnovatorServerException HandleRequiredXPropertyConstraintViolation(InnovatorServerException exception)
        {
            // Captures the text between CC_ and _REQUIRED when it is bounded by non-word
            // characters. Example: a message containing [CC_Color_REQUIRED] yields group 1
            // "Color", which is lowered to "color".
            var regex = new Regex("[^\\w]CC_(.*)_REQUIRED[^\\w]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

            string innerExceptionMessage = exception.InnerException.Message;
            string violatedXPropertyName = regex.Match(innerExceptionMessage).Groups[1].Value.ToLowerInvariant();
            string xPropertyLabel;
            if (_inputItemType != null && _xProperties != null)
            {
                // Single requires exactly one allowed xProperty of the item type with that name,
                // compared without case, and throws otherwise. The label falls back to the name.
                PropertyInfo violatedXProperty = _xProperties
                    .GetAllowedXProperties(_inputItemType.Id, true).Single(xProperty =>
                            string.Equals(xProperty.Name, violatedXPropertyName, StringComparison.OrdinalIgnoreCase));
                xPropertyLabel = violatedXProperty.Label ?? violatedXProperty.Name;
            }
            else
            {
                // Without an item type or an xProperty service, the lowered name taken from the
                // message is shown as it is.
                xPropertyLabel = violatedXPropertyName;
            }
            
            // Passing false hides the SQL text inside the inner exception whatever the SqlErrors
            // setting.
            return new InnovatorServerException(_errorLookup.Lookup("Aras.Server.Core.RequiredXPropertyNotSpecified", xPropertyLabel), GetInnerException(exception, false));
        }

        private InnovatorServerException HandlePropertyTypeInvalidForUseAsIndex()
        {
            return new InnovatorServerException(_errorLookup.Lookup("Aras.Server.Core.PropertyTypeTextIsNotValidForIndex"));
        }

        /// <summary>
        /// Keeps only the message. The new exception has no inner exception, so the SQL exception
        /// chain is dropped.
        /// </summary>
        private static InnovatorServerException HandleAllowedSqlException(InnovatorServerException exception)
        {
            return new InnovatorServerException(exception.Message);
        }

        /// <summary>
        /// Lists each property whose value in the item XML is longer than its stored length, keyed
        /// by label or, when there is no label, by name.
        /// </summary>
        private InnovatorServerException HandleDbStringOrBinaryDataViolation()
        {
            if (_inputItemType == null || _cacheProperties == null || _inputItemDom == null)
            {
                return null;
            }
            PropertiesList properties = _inputItemType.GetProperties(_cacheProperties);
            var propertiesToLength = new Dictionary<string, List<string>>();
            var result = new StringBuilder();

            foreach (XmlNode childNode in _inputItemDom.ChildNodes)
            {
                if (childNode.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                // Several properties can share a name. A string_ property's entry is added and
                // ends the search for this element; for other types only the first over-long match
                // for each key is kept.
                foreach (PropertyInfo property in properties.Where(property => property.Name == childNode.LocalName).ToList())
                {
                    // Properties without a stored length, and values that fit, are skipped.
                    // Example: with StoredLength 32, a 40-character value is recorded and a
                    // 32-character value is not.
                    if (!property.StoredLength.HasValue || childNode.InnerText.Length <= property.StoredLength.Value)
                    {
                        continue;
                    }
                    if (property.DataType == InnovatorDataType.string_)
                    {
                        // Each entry holds the element's text and the stored length as text, which
                        // are read back by index below.
                        propertiesToLength.Add(property.Label ?? property.Name, new List<string> { childNode.InnerText , property.StoredLength.ToString()});
                        break;
                    }
                    if (!propertiesToLength.ContainsKey(property.Label ?? property.Name))
                    {
                        propertiesToLength.Add(property.Label ?? property.Name, new List<string> { childNode.InnerText, property.StoredLength.ToString() });
                    }
                }
            }
            // The header line is written even when no property was found to be too long.
            result.AppendWindowsLine(_errorLookup.Lookup("Aras.Server.Core.InsertedDataExceedsColumnSize"));
            foreach (KeyValuePair<string, List<string>> propertyToLength in propertiesToLength)
            {
                string length = propertyToLength.Value[0];
                string storedLength = propertyToLength.Value[1];
                result.AppendWindowsLine(_errorLookup.Lookup("Aras.Server.Core.InsertedDataExceedsColumnSizeDetails", propertyToLength.Key, length, storedLength));
            }
            return new InnovatorServerException(result.ToString());
        }

        /// <summary>
        /// For a property definition item, the message names the property from the item's name
        /// element. For other item types it lists every required non-system property left empty in
        /// the item XML.
        /// </summary>
        private InnovatorServerException HandleRequiredPropertyViolation()
        {
            if (_inputItemType == null || _inputItemDom == null)
            {
                return null;
            }

            StringBuilder errorMessageDetails = new StringBuilder();
            if (_inputItemType is ItemTypePropertyInfo)
            {
                string propertyName = XmlItem.GetItemProperty(_inputItemDom, "name");
                errorMessageDetails.Append(" - " + propertyName);
            }
            else if (_cacheProperties != null)
            {
                // Names that match Constants.SystemProperties are excluded. A property counts as
                // missing when GetItemProperty returns null or an empty string for it.
                foreach (PropertyInfo propertyInfo in _inputItemType.GetProperties(_cacheProperties).Where(propertyInfo => propertyInfo.IsRequired && !Constants.SystemProperties.IsMatch(propertyInfo.Name)))
                {
                    if (string.IsNullOrEmpty(XmlItem.GetItemProperty(_inputItemDom, propertyInfo.Name)))
                    {
                        string propertyLabel = propertyInfo.Label ?? propertyInfo.Name;
                        errorMessageDetails.AppendWindowsLine(" - " + propertyLabel + " (" + propertyInfo.Name + ")");
                    }
                }
            }
            else
            {
                return null;
            }
            // The line break is passed to the lookup as a separate argument, together with the
            // detail lines.
            return new InnovatorServerException(_errorLookup.Lookup("Aras.Server.Core.RequiredPropertiesNotSpecified", "\r\n", errorMessageDetails.ToString()));
        }

        private InnovatorServerException HandleDuplicatedPropertyNameViolation()
        {
            if (_inputItemDom == null)
            {
                return null;
            }

            // The item's name element is reported as the duplicated property name.
            string newPropertyName = XmlItem.GetItemProperty(_inputItemDom, "name");
            return new InnovatorServerException(_errorLookup.Lookup("Aras.Server.Core.DuplicatedPropertyName", newPropertyName));
        }

        private InnovatorServerException HandlePropertyTypeChangeIsIncompatibleException()
        {
            if (_inputItemDom == null)
            {
                return null;
            }
            // The requested data_type element of the item XML is put in the message.
            string propertyNextDataType = XmlItem.GetItemProperty(_inputItemDom, "data_type");
            return new InnovatorServerException(_errorLookup.Lookup("Aras.Server.Core.PropertyTypeChangeIsIncompatible", propertyNextDataType));
        }

        /// <summary>
        /// Holds one index from the catalog query: its name and its column names in query row
        /// order.
        /// </summary>
        private class DbIndex
        {
            internal string Name { get; set; }
            internal List<string> Columns { get; }

            public DbIndex()
            {
                Columns = new List<string>();
            }
        }
    }
}
