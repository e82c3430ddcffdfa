/*
 * Maps a property's DataType to its SQL query builder, creating a new builder on every call. Date
 * builders get the session time zone as it is when they are created, while the multilingual string
 * builder receives the ISessionI18nProvider itself. global_version_ and ubigint_ share the
 * unsigned big integer builder, and undefined or any unlisted type falls back to the plain
 * PropertyInfoSqlQueryBuilder.
 */
using System;
using Aras.I18NUtils;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
    internal class PropertyInfoSqlQueryBuilderFactory : IPropertyInfoSqlQueryBuilderFactory
    {
        private readonly ISessionI18nProvider _sessionI18NProvider;

        internal PropertyInfoSqlQueryBuilderFactory(ISessionI18nProvider sessionI18NProvider)
        {
            // Not null-checked here; the date_ case calls it directly whenever a date builder is
            // created.
            _sessionI18NProvider = sessionI18NProvider;
        }

        public PropertyInfoSqlQueryBuilder GetSqlQueryBuilder(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException(nameof(propertyInfo));
            }

            // Only DataType is examined; the PropertyInfo subclass plays no part in the choice.
            switch (propertyInfo.DataType)
            {
                case InnovatorDataType.boolean_:
                    return new BooleanPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.date_:
                    // The time zone is read once here, and the builder keeps it for its whole
                    // life.
                    return new DatePropertyInfoSqlQueryBuilder(propertyInfo, _sessionI18NProvider.GetSessionI18nContext().GetTimeZone());
                case InnovatorDataType.decimal_:
                    return new DecimalPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.float_:
                    return new FloatPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.foreign_:
                    return new ForeignPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.formatted_text_:
                    return new FormattedTextPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.integer_:
                    return new IntegerPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.md5_:
                    return new SecuredStringPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.ml_string_:
                    return new MultiLingualStringPropertyInfoSqlQueryBuilder(propertyInfo, _sessionI18NProvider);
                case InnovatorDataType.mv_list_:
                    return new MultiValueListPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.string_:
                    return new TextPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.global_version_:
                    return new UnsignedBigIntPropertyInfoSqlQueryBuilder(propertyInfo, null, null);
                case InnovatorDataType.ubigint_:
                    return new UnsignedBigIntPropertyInfoSqlQueryBuilder(propertyInfo, null, null);
                // undefined is listed explicitly but behaves the same as the default branch.
                case InnovatorDataType.undefined:
                default:
                    return new PropertyInfoSqlQueryBuilder(propertyInfo);
            }
        }
    }
}
