using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aras.Server.Core
{
    internal class EnvironmentVariableHelper
    {
        internal const string ArasPublicVariables = "ARAS_PUBLIC_VARIABLES";

        private readonly List<Tuple<string, string>> _safeEnvVariablesList;

        public EnvironmentVariableHelper(Func<string, string> getEnvVariableFunc)
        {
            // The allowed variable names and their values are read once here; later changes to the
            // environment are not seen by this instance.
            _safeEnvVariablesList = GetSafePublicVariableList(getEnvVariableFunc);
        }

        public string ResolveEnvironmentVariableSafe(string val)
        {
            // Null, empty and whitespace-only input are returned unchanged.
            if (string.IsNullOrWhiteSpace(val))
            {
                return val;
            }

            // if the connection string does not contain the '%' character, it suggests that the connection string contains a valid data source
            // in this case, the function returns the original connection string im val
            if (!val.Contains("%"))
            {
                return val;
            }

            // iterates over the list of public env variables that were variables defined and have a non-null value assigned
            // replaces each occurrence of the variable pattern found in the connection string val with the respective value of the env variable
            foreach (var envVariables in _safeEnvVariablesList)
            {
                var pattern = envVariables.Item1; // variable
                // A listed variable that is not set is replaced by an empty string, so its
                // placeholder is removed rather than left in place.
                var replacement = envVariables.Item2 ?? string.Empty; // value assigned to the variable
                // The name is escaped so it matches literally, and '$' in the value is doubled so
                // Regex.Replace inserts it as-is. For example a value "a$1" becomes "a$$1" and is
                // inserted as "a$1". Matching ignores case.
                val = Regex.Replace(val, Regex.Escape(pattern), replacement?.Replace("$", "$$"), RegexOptions.IgnoreCase);
            }

            return val;
        }

        /// <summary>
        /// Get a list of tuples of the environment variable names which are defined in the env variable 'ARAS_PUBLIC_VARIABLES' and their respective values
        /// </summary>
        /// <returns>list of tuples of the environment variable names which are defined in the env variable 'ARAS_PUBLIC_VARIABLES' and their respective values. If no env variables were defined, an empty list is returned</returns>
        private static List<Tuple<string, string>> GetSafePublicVariableList(Func<string, string> getEnvVariableFunc)
        {
            // gets a pipe delimited list of environment variables set for environment variable ARAS_PUBLIC_VARIABLES
            string safeEnvVariables = getEnvVariableFunc.Invoke(ArasPublicVariables);
            
            // if there were no env variables defined in env variable ARAS_PUBLIC_VARIABLES, returns an  empty list
            if (string.IsNullOrWhiteSpace(safeEnvVariables))
            {
                return new List<Tuple<string, string>>();
            }

            // generates a list of tuples containing the env variable names and their respective values
            var envVariablesList = safeEnvVariables.Split('|').Select(envVarName =>
                new Tuple<string, string>(FormattableString.Invariant($"%{envVarName}%"),
                    // gets the value of the env variable
                    getEnvVariableFunc.Invoke(envVarName)))
                .ToList();

            return envVariablesList;
        }
    }
}
