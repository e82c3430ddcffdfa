/*
 * Reads an unsigned 64-bit value stored as bytes in a result column and, if the reader options
 * allow, sets it on the item's property, or sets null when the column is NULL.
 */
using System;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;

using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;

namespace Aras.Server.Core
{
    internal class PropertyUnsignedBigIntValueSetter : PropertyInfoValueSetter
    {
        internal PropertyUnsignedBigIntValueSetter(PropertyInfo propertyInfo)
            : base(propertyInfo)
        { }

        internal override void SetToItemObject(
            ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, 
            DataSetReaderOptions options,
            SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string propName)
        {
            string prop_alias = this.PropertyInfo.GetSqlQueryBuilderInstance().GetColumnAlias(propName);

            // A non-null column value that is not a byte[] makes this cast throw
            // InvalidCastException.
            byte[] prop_sql_val = (byte[])rs[prop_alias];
            bool prop_isnull = prop_sql_val == null;

            if (PropertyInfoValueSetter.IsSettableToItemObject(prop_isnull, options, columnInfo))
            {
                // UBigIntConverter turns the bytes into the ulong, and a null column yields a null
                // Nullable<UInt64> that is passed to SetValue.
                Nullable<UInt64> val = prop_isnull ? null : UBigIntConverter.ToULong(prop_sql_val);
                itemObj.Property(propName).SetValue(val);
            }
        }
    }
}
