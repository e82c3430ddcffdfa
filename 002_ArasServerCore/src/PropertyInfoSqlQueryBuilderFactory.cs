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
            _sessionI18NProvider = sessionI18NProvider;
        }

        public PropertyInfoSqlQueryBuilder GetSqlQueryBuilder(PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException(nameof(propertyInfo));
            }

            switch (propertyInfo.DataType)
            {
                case InnovatorDataType.BooleanType:
                    return new BooleanPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.DateType:
                    return new DatePropertyInfoSqlQueryBuilder(propertyInfo, _sessionI18NProvider.GetSessionI18nContext().GetTimeZone());
                case InnovatorDataType.DecimalType:
                    return new DecimalPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.FloatType:
                    return new FloatPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.ForeignType:
                    return new ForeignPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.FormattedTextType:
                    return new FormattedTextPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.IntegerType:
                    return new IntegerPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.SecuredStringType:
                    return new SecuredStringPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.MultiLingualStringType:
                    return new MultiLingualStringPropertyInfoSqlQueryBuilder(propertyInfo, _sessionI18NProvider);
                case InnovatorDataType.MultiValueListType:
                    return new MultiValueListPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.StringType:
                    return new TextPropertyInfoSqlQueryBuilder(propertyInfo);
                case InnovatorDataType.UnsignedBigInt8Type:
                    return new UnsignedBigIntPropertyInfoSqlQueryBuilder(propertyInfo, null, null);
                case InnovatorDataType.UnsignedBigIntType:
                    return new UnsignedBigIntPropertyInfoSqlQueryBuilder(propertyInfo, null, null);
                case InnovatorDataType.UnknownType:
                default:
                    return new PropertyInfoSqlQueryBuilder(propertyInfo);
            }
        }
    }
}
