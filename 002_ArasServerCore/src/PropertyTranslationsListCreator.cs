using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    /// <summary>
    /// Builds the translations of a multilingual property from the cached language list.
    /// </summary>
    internal static class PropertyTranslationsListCreator
    {
        /// <summary>
        /// With setDefaultValues, each translation takes its default from the matching language
        /// column of default_value on the Property row named mlPropName of the item type
        /// sourceItemTypeId; without a row, or without the flag, the defaults stay null.
        /// </summary>
        internal static PropertyTranslationsList Create(string mlPropName, string sourceItemTypeId, bool setDefaultValues,
            ICacheI18NHelper cacheI18NHelper, IDatabase database, II18NHelper i18NHelper)
        {
            var translations = cacheI18NHelper.GetLanguagesList()
                .Select(language => new PropertyTranslationsList.TranslationInfo(
                    mlPropName, language.Id, language.Name, language.Code, language.Suffix, language.Collation, language.IsDefault))
                .ToList();

            if (setDefaultValues && translations.Count > 0)
            {
                SetDefaultValues(translations, mlPropName, sourceItemTypeId, database.InnDatabase, i18NHelper);
            }

            return new PropertyTranslationsList(translations);
        }

        private static void SetDefaultValues(List<PropertyTranslationsList.TranslationInfo> translations, string mlPropName,
            string sourceItemTypeId, IInnovatorDatabase innDatabase, II18NHelper i18NHelper)
        {
            var columns = translations.Select((translation, i) => string.Format(CultureInfo.InvariantCulture, "[{0}] [dv{1}]",
                i18NHelper.GetRealColumnNmByLangCode("default_value", translation.LangCode), i));
            var parameters = new InnovatorDBCommandParameterCollection();
            parameters.Add("@source_id", InnovatorDataType.item_, sourceItemTypeId);
            parameters.Add("@name", InnovatorDataType.string_, mlPropName);
            IInnovatorDataSet rowSet = innDatabase.ExecuteSelectCommand(
                "SELECT " + string.Join(", ", columns) + " FROM " + innDatabase.GetTableName("PROPERTY") + " WHERE [source_id]=@source_id AND [name]=@name",
                parameters);
            if (rowSet.Eof)
            {
                return;
            }

            for (var i = 0; i < translations.Count; i++)
            {
                translations[i].DefaultValue = rowSet.GetValue<string>("dv" + i.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
