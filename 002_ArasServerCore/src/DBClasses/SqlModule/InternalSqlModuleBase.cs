/*
 * Base for every module kind. Each subclass names its resource folder and implements `Rebuild`,
 * while this class loads script text from the executing assembly's embedded resources. For
 * function modules it also substitutes `$...$` placeholders with a schema-qualified name and safe
 * object names.
 */
using System;
using System.Reflection;
using System.IO;
using System.Text;

namespace Aras.Server.Core.DBClasses.SqlModule
{
    internal abstract class InternalSqlModuleBase
    {
        public abstract void Rebuild();

        protected abstract string ModuleDirectoryName { get; }

        /// <summary>
        /// Default for subclasses that need no bind parameters: an empty collection.
        /// </summary>
        protected virtual InnovatorDBCommandParameterCollection GetSqlModuleParameters(string sqlModuleName)
        {
            return new InnovatorDBCommandParameterCollection();
        }

        /// <summary>
        /// Loads `resourceFileName` but inserts the qualified name built from `sqlModuleName`, so a
        /// variant file such as EvaluatePermissions_OldVersion still defines EvaluatePermissions.
        /// </summary>
        protected string GetSqlModuleBody(string sqlModuleName, string sqlSchema, string resourceFileName)
        {
            var sqlModuleBody = GetSqlModuleBodyFromResources(resourceFileName);

            return ReplaceVariablesInSqlFunction(SqlQueryHelper.GetSafeDbObjNameWithSchemaName(sqlSchema, sqlModuleName), sqlModuleBody);
        }

        protected string GetSqlModuleBodyFromResources(string resourceFileName)
        {
            var resourceName = GetResourceName(resourceFileName);
            // An unmatched resource name gives a null stream, and the `StreamReader` constructor
            // then throws `ArgumentNullException`.
            using var stream = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName));
            return stream.ReadToEnd();
        }

        private string GetResourceName(string resourceFileName)
        {
            // Example: folder StandardManagedInternalSqlModules and file GetPermissions give
            // `Aras.Server.Core.DBClasses.SqlModule.InternalSqlModules.StandardManagedInternalSqlModules.GetPermissions.sql`.
            return $"Aras.Server.Core.DBClasses.SqlModule.InternalSqlModules.{ModuleDirectoryName}.{resourceFileName}.sql";
        }

        private static string ReplaceVariablesInSqlFunction(string functionName, string functionBody)
        {
            // Each Replace changes every occurrence of its token.
            return new StringBuilder(functionBody)
                .Replace("$can_get$", "9")
                .Replace("$full_function_name$", functionName)
                .Replace("$ACCESS$", SqlQueryHelper.GetSafeDbObjectName("ACCESS"))
                .Replace("$IDENTITY$", SqlQueryHelper.GetSafeDbObjectName("IDENTITY"))
                .Replace("$TEAM_IDENTITY$", SqlQueryHelper.GetSafeDbObjectName("TEAM_IDENTITY"))
                .ToString();
        }
    }
}
