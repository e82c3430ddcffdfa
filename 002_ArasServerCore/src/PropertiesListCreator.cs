/*
 * Builds the PropertiesList for one source item. It reads every property row whose SOURCE_ID
 * matches and creates a PropertyInfo for each. It then adds one further PropertyInfo per
 * translation of each multilingual property. The optional flags shape the generated SQL, and all
 * but itemBehaviorXPropertyExists are also passed to PropertyInfoCreator.Create.
 */
using System;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses;

namespace Aras.Server.Core
{
	internal static class PropertiesListCreator
	{
		internal static PropertiesList GetInstance(String sourceId, IInnovatorDatabase iInnovatorDatabase, II18NHelper i18NHelper, ISessionI18nContext sessionI18NContext, bool isFederatedPropertyExists = true, bool isDiscoverablePropertyExists = true, bool itemBehaviorXPropertyExists = true, bool isSortDirectionPropertyExists = true)
		{
			string sql = PropertyInfoCreator.SqlToGetFromDb(iInnovatorDatabase, "SOURCE_ID = @id ", false, sessionI18NContext, isFederatedPropertyExists, isDiscoverablePropertyExists, itemBehaviorXPropertyExists, isSortDirectionPropertyExists);
			var parameterCollection = new InnovatorDBCommandParameterCollection();
			parameterCollection.Add("@id", InnovatorDataType.undefined, sourceId);
			var rowSet = iInnovatorDatabase.ExecuteSelectCommand(sql, parameterCollection);
			var propInfoArray =
				new System.Collections.Generic.List<PropertyInfo>();
			var mlPropInfoArray =
				new System.Collections.Generic.List<PropertyInfo>(rowSet.RowsNumber);
			while (!rowSet.Eof)
			{
				var dataType = DataTypesConverter.StringToInnDataTypes(rowSet.GetValue<string>("data_type"));
				var prop = PropertyInfoCreator.Create(rowSet, false, isFederatedPropertyExists, isDiscoverablePropertyExists, isSortDirectionPropertyExists);
				// A multilingual property is kept in both lists: once as itself, and once more for
				// the translation lookup.
				if ((InnovatorDataType.ml_string_ == dataType))
					mlPropInfoArray.Add(prop);
				propInfoArray.Add(prop);
				rowSet.MoveNext();
			}

			// The query is lazy, so GetTranslationsList4Property runs only when ToList executes
			// below.
			var translationPropInfoArray = from property in mlPropInfoArray
										   from translation in i18NHelper.GetTranslationsList4Property(property.Name, sourceId)
										   select new PropertyInfo(translation, property);

			// Base properties stay in row order, followed by the translations. For example, three
			// rows where one ml_string property has two translations give five entries.
			return new PropertiesList(propInfoArray.Concat(translationPropInfoArray).ToList());
		}
	}
}
