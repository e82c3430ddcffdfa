/*
 * Classifies a property row fetched for building a polymorphic item view and maps the outcome to
 * an error resource key. Check inspects the current row of a data set, and ErrorKey turns a result
 * other than None into its key.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.InternalMethods.Polymorphic
{
    internal class Property
    {
        /// <summary>
        /// Anchored and case-insensitive, so "foreign" and "Foreign" match while "foreign_key" does
        /// not.
        /// </summary>
        private static readonly Regex ColumnsNotCreatedForDataTypes = new Regex("^foreign$", RegexOptions.IgnoreCase);

        private static readonly IDictionary<PropertyError, string> ErrorKeys = new Dictionary<PropertyError, string>
        {
            { PropertyError.NotCommon, "CreatePolyItemView_Property_Not_Common" },
            { PropertyError.TypeUnsupported, "CreatePolyItemView_Property_Type_Unsupported" },
            { PropertyError.FederatedUnsupported, "CreatePolyItemView_Property_Federated_Unsupported" }
        };

        public static PropertyError Check(IInnovatorDataSet dataSet)
        {
            PropertyError error = PropertyError.None;
            // The checks run in order and the first hit wins: no row gives NotCommon, then the
            // data type is tested, then the federated flag.
            if (dataSet.Eof)
            {
                error = PropertyError.NotCommon;
            }
            else if (ColumnsNotCreatedForDataTypes.IsMatch(dataSet.GetValue<string>("data_type")))
            {
                error = PropertyError.TypeUnsupported;
            }
            else if (dataSet.GetValue<bool>("is_federated"))
            {
                error = PropertyError.FederatedUnsupported;
            }

            return error;
        }

        public static string ErrorKey(PropertyError propertyError)
        {
            string errorKey;
            // None has no entry, so ErrorKey(PropertyError.None) throws; call it only after a
            // failed Check.
            if (!ErrorKeys.TryGetValue(propertyError, out errorKey))
            {
                throw new ArgumentOutOfRangeException(nameof(propertyError), $"No error keys defined for {typeof(PropertyError)}={propertyError}");
            }
            
            return errorKey;
        }
    }
}
