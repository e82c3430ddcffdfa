using System;
using System.Collections;
using System.Collections.Generic;

namespace Aras.Server.Core
{
    /// <summary>
    /// The translations of one multilingual property: one entry per language of the application,
    /// in the order of the language list, each naming the column that holds that language.
    /// </summary>
    [Serializable]
    internal class PropertyTranslationsList : IEnumerable<PropertyTranslationsList.TranslationInfo>
    {
        private readonly List<TranslationInfo> _translations;

        internal PropertyTranslationsList(List<TranslationInfo> translations)
        {
            _translations = translations;
        }

        internal int Count => _translations.Count;

        internal TranslationInfo this[int index] => _translations[index];

        public IEnumerator<TranslationInfo> GetEnumerator()
        {
            return _translations.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// One language of a multilingual property: its column (the property name plus the
        /// language suffix), the XPath of its i18n element in an item, and the default value of
        /// the column.
        /// </summary>
        [Serializable]
        internal class TranslationInfo
        {
            internal TranslationInfo(string mlPropName, string langId, string langName, string langCode, string langSuffix, string langCollation, bool langIsDefault)
            {
                MlPropName = mlPropName;
                Name = mlPropName + langSuffix;
                LangId = langId;
                LangCode = langCode;
                LangName = langName;
                LangSuffix = langSuffix;
                LangCollation = langCollation;
                LangIsDefault = langIsDefault;
                // An i18n element of the property in this language, e.g.
                // <i18n:name xml:lang="fr">; the namespace is tested for presence only, so no
                // namespace manager is needed to select it.
                XPath = "*[local-name()='" + mlPropName + "' and namespace-uri()!='' and @xml:lang='" + langCode + "']";
            }

            internal string MlPropName { get; }

            internal string Name { get; }

            internal string XPath { get; }

            internal string LangId { get; }

            internal string LangCode { get; }

            internal string LangName { get; }

            internal string LangSuffix { get; }

            internal string LangCollation { get; }

            internal bool LangIsDefault { get; }

            /// <summary>
            /// Each language is kept in a plain string column.
            /// </summary>
            internal InnovatorDataType DataType => InnovatorDataType.string_;

            internal string DefaultValue { get; set; }
        }
    }
}
