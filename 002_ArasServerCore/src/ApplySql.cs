/*
 * Runs the SQL statements carried in a request directly against the Innovator database and returns
 * SELECT rows as Item elements in a SOAP response. Apply finds every SQL or sql element and takes
 * its query text and optional typed parameters. It can rewrite placeholder tokens through
 * TableNameSubstFcn. Queries that start with SELECT go to ExecuteSelectCommand, and everything
 * else goes to ExecuteSQL. Statements run in document order, and an exception from any of them
 * stops the ones after it.
 */
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.SoapActions;
using Aras.Veracode;
using Aras.VisualBasic.CompilerServices;
using System;
using System.Globalization;
using System.Xml;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core
{
    internal class ApplySql : IApplySql
    {
        private readonly IInnovatorContext _contextII;
        private readonly IDatabase _database;
        private readonly IErrorLookup _errorLookup;
        private readonly ISoapActionNameTransformer _soapActionNameTransformer;
        private readonly IInnovatorServerConfig _serverConfig;

        public ApplySql(IInnovatorContext contextII,
            IDatabase database,
            IErrorLookup errorLookup,
            ISoapActionNameTransformer soapActionNameTransformer,
            IInnovatorServerConfig serverConfig)
        {
            _contextII = contextII;
            _database = database;
            _errorLookup = errorLookup;
            _soapActionNameTransformer = soapActionNameTransformer;
            _serverConfig = serverConfig;
        }

        public void Apply(XmlDocument inDom, XmlDocument passedOutDom)
        {
            if (inDom == null)
                throw new ArgumentNullException(nameof(inDom));

            if (passedOutDom == null)
                throw new ArgumentNullException(nameof(passedOutDom));

            XmlDocument outDom = passedOutDom;
            InnovatorDatabase db = _database.InnDatabase;
            // The union matches only the two spellings 'SQL' and 'sql', anywhere in the request,
            // so 'Sql' is ignored.
            XmlNodeList nodes = inDom.SelectNodes("//SQL | //sql");
            Soap.MakeResponseMessage(outDom, string.Empty, _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);

            // Rows from every SELECT statement are appended to this one Result element, so several
            // queries produce a single flat list of Items.
            XmlNode resultNode = outDom.SelectSingleNode("//Result");

            //INNOVATOR-6133 add a flag point to convert dates manually using ISO 8601 formatting instead of .NET default formatting for types.
            bool setToUseIso8601 = Convert.ToBoolean(_serverConfig.GetOperatingParameter("ApplySqlDateFormatNeutral", "true"), CultureInfo.InvariantCulture);

            foreach (XmlElement sqlElem in nodes)
            {
                string query;
                XmlNodeList paramNodes = sqlElem.SelectNodes("Parameters/Parameter");

                // Once any Parameters/Parameter child exists, the query must be in a Query child;
                // without parameters, the whole element's inner text is the query.
                if (paramNodes.Count > 0)
                {
                    XmlNode queryNode = sqlElem.SelectSingleNode("Query");
                    if (queryNode == null)
                    {
                        throw new InnovatorServerException(_errorLookup.Lookup("ApplySql_QueryElementIsNotSpecifiedForSqlWithParameters"));
                    }
                    query = queryNode.InnerText;
                }
                else
                {
                    query = sqlElem.InnerText;
                }

                string cleanedQuery = query.EmptyCleanserForApprovedCases();

                // With no parameter nodes this yields an empty collection, so unparameterised
                // statements still pass a collection to the database calls.
                InnovatorDBCommandParameterCollection queryParams = GetSqlQueryParameters(paramNodes);

                // Token substitution runs only when the transform attribute is exactly 'true';
                // each token found is replaced by what TableNameSubstFcn returns.
                if (string.Equals(sqlElem.GetAttribute("transform"), "true", StringComparison.Ordinal))
                {
                    cleanedQuery = TransformationInternal.SubstitutionStage(ref cleanedQuery,
                        new TransformationInternal.substvaluefcn(TableNameSubstFcn));
                }

                // The length check uses the untrimmed text while the prefix test trims it, and the
                // prefix match ignores case. For example, ' select id from t' goes to
                // ExecuteSelectCommand, while the bare word 'SELECT' (six characters) goes to
                // ExecuteSQL.
                if (cleanedQuery.Length > "SELECT".Length && string.Compare(cleanedQuery.Trim(), 0, "SELECT", 0, "SELECT".Length, StringComparison.OrdinalIgnoreCase) == 0)           //check if its a 'select' statement
                {
                    InnovatorDataSet resultSet = db.ExecuteSelectCommand(cleanedQuery, queryParams);
                    while (!resultSet.Eof)
                    {
                        XmlElement resItem = outDom.CreateElement("Item");
                        resultNode.AppendChild(resItem);

                        // Each row becomes one Item; null columns are skipped, so an Item carries
                        // only the non-null columns of its row.
                        for (int i = 0; i < resultSet.FieldCount; i++)
                        {
                            if (!resultSet.IsNull(i))
                            {
                                // Column names become property names in lower case with spaces
                                // turned into underscores; for example, 'Created On' becomes
                                // 'created_on'.
                                string columnName = resultSet.GetName(i).Replace(" ", "_").ToLower(CultureInfo.InvariantCulture);
                                object val = resultSet[i];
                                string strVal;
                                if (val is byte[] bytes)
                                {
                                    if (bytes.Length == 8)
                                    {
                                        //We assume it is _MSSQLTYPE_BIGINT
                                        strVal = UBigIntConverter.ToULong(bytes).ToString(CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        // Other byte arrays are written as hyphen-separated
                                        // hexadecimal pairs, such as '0A-FF-10' for three bytes.
                                        strVal = BitConverter.ToString(bytes);
                                    }
                                }
                                else if (val is DateTime datetime && setToUseIso8601)
                                {
                                    // The 's' format is the sortable ISO 8601 pattern
                                    // yyyy-MM-ddTHH:mm:ss, which does not depend on the server
                                    // culture.
                                    strVal = datetime.ToString("s");
                                }
                                else
                                {
                                    strVal = Conversions.ToString(val);
                                }

                                XmlItem.SetItemProperty(resItem, columnName, strVal);
                            }
                        }
                        resultSet.MoveNext();
                    }
                }
                else
                {
                    db.ExecuteSQL(cleanedQuery, queryParams);
                }
            }
        }

        /// <summary>
        /// Builds one database parameter per Parameter element, in document order. Each element
        /// needs non-blank name and type attributes, and any bad parameter aborts the statement
        /// with an InnovatorServerException.
        /// </summary>
        private InnovatorDBCommandParameterCollection GetSqlQueryParameters(XmlNodeList parameterNodes)
        {
            InnovatorDBCommandParameterCollection queryParams = new InnovatorDBCommandParameterCollection();
            foreach (XmlElement paramNode in parameterNodes)
            {
                string name = paramNode.GetAttribute("name");
                string type = paramNode.GetAttribute("type");
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(type))
                {
                    throw new InnovatorServerException(_errorLookup.Lookup("ApplySql_ParameterNameOrTypeIsNotSpecified"));
                }

                // Type names map to enum members with a trailing underscore; for example, type
                // 'ubigint' parses to InnovatorDataType.ubigint_. Enum.TryParse is case-sensitive
                // here, so 'UBIGINT' is rejected as unsupported.
                if (!Enum.TryParse(type + "_", out InnovatorDataType dataType))
                {
                    throw new InnovatorServerException(_errorLookup.Lookup("ApplySql_ParameterTypeIsNotSupported", type, name));
                }

                // Only an is_null value of exactly '1' gives a database null; otherwise the text
                // content is used, which is an empty string for an element with no text.
                object value = paramNode.GetAttribute("is_null") == "1" ? null : paramNode.InnerText;

                // Unsigned big integers are passed as bytes, so the text is converted here, and a
                // conversion failure is reported with the value, name and type.
                if (dataType == InnovatorDataType.ubigint_ && value != null)
                {
                    try
                    {
                        value = UBigIntConverter.ToBytes((string)value);
                    }
                    catch (Exception)
                    {
                        throw new InnovatorServerException(_errorLookup.Lookup("ApplySql_InvalidParameterValue", value, name, type));
                    }
                }

                // Parameter names get an '@' prefix and are then passed through
                // InnovatorDatabase.GetValidParamName.
                queryParams.Add(new InnovatorDBCommandParameter(
                  InnovatorDatabase.GetValidParamName("@" + name),
                  dataType,
                  value));
            }

            return queryParams;
        }

        /// <summary>
        /// This is the substitution callback. The fixed tokens ISNULL, SUBSTRING, LENGTH and
        /// STRINGPLUS become the database's own SQL fragments, and a 'CAST ' prefix becomes a
        /// database cast. Any other token goes to GetTableName. Token matching is ordinal and
        /// case-sensitive.
        /// </summary>
        private string TableNameSubstFcn(string val)
        {
            if (string.Compare(val, "ISNULL", StringComparison.Ordinal) == 0)
            {
                return _database.InnDatabase.sqlNull();
            }
            else if (string.Compare(val, "SUBSTRING", StringComparison.Ordinal) == 0)
            {
                return _database.InnDatabase.sqlSubstring();
            }
            else if (string.Compare(val, "LENGTH", StringComparison.Ordinal) == 0)
            {
                return _database.InnDatabase.sqlLength();
            }
            else if (string.Compare(val, "STRINGPLUS", StringComparison.Ordinal) == 0)
            {
                return _database.InnDatabase.sqlStringPlus();
            }
            else if (string.Compare(val, 0, "CAST ", 0, 5, StringComparison.Ordinal) == 0)
            {
                // The text after 'CAST ' is split on '@' into an expression and a type name; for
                // 'CAST amount@float', the cast receives 'amount' and the type parsed from
                // 'float'. A token with no '@' has no second element and throws
                // IndexOutOfRangeException.
                string[] cast_args = val.Substring(5).Split('@');
                return _database.InnDatabase.sqlCast(cast_args[0], DataTypesConverter.StringToInnDataTypes(cast_args[1]));
            }
            else
            {
                return _database.InnDatabase.GetTableName(val);
            }
        }

    }
}
