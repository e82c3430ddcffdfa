/*
 * Copies a multi-value list column from a query result row into an item's property. When the
 * reader options ask for a sub-select list or for expansion, the raw column value is handed to the
 * list named by the property's DataSource and comes back as XML nodes, each stored as an XElement.
 * Otherwise the stored text is split on commas into strings. The property's nullability decides
 * whether a NULL column becomes null or a list.
 */
using System;
using System.Xml;
using System.Xml.Linq;

using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.Abstractions.Internal.ObjectModel;

using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.InnovatorTypes;
using Aras.Server.Core.Abstractions.Internal.ObjectModel.Generic;

namespace Aras.Server.Core
{
    internal class PropertyMultiValueListValueSetter : PropertyInfoValueSetter
    {
        internal PropertyMultiValueListValueSetter(PropertyInfo propertyInfo)
            : base(propertyInfo)
        { }

        internal override void SetToItemObject(
            ItemObject itemObj, ICacheItemType cacheItemType, ICacheLifecycle cacheLifecycle, ICacheList cacheList, ICacheProperties cacheProperties, ICacheSequence cacheSequence, IErrorLookup errorLookup, IGetItem getItem, IGuidModule guid, 
            DataSetReaderOptions options,
            SelectedColumnInfo columnInfo, IInnovatorDataSet rs, ItemTypeInfo itemType, string prop_name)
        {
            // The column is looked up by the alias that this property's SQL query builder gives
            // for prop_name.
            Object prop_sql_val = rs[PropertyInfoExtensions.GetSqlQueryBuilderInstance(this.PropertyInfo).GetColumnAlias(prop_name)];
            bool prop_isnull = prop_sql_val == null;

            IProperty itemProp = itemObj.Property(prop_name);

            if (PropertyInfoValueSetter.IsSettableToItemObject(prop_isnull, options, columnInfo))
            {
                if (options.HasFlag(DataSetReaderOptions.SelectSubList) || options.HasFlag(DataSetReaderOptions.DoExpand))
                {
                    XmlNode[] nodes;
                    String subSelectList = "*";

                    // SelectSubList takes precedence: if both flags are set, the column's
                    // SubSelectList is used instead of '*'.
                    if (options.HasFlag(DataSetReaderOptions.SelectSubList))
                    {
                        subSelectList = columnInfo.SubSelectList;
                    }
                    
                    // A NULL column is passed as null, so the list conversion decides which nodes,
                    // if any, come back.
                    nodes = cacheList.GetList(this.PropertyInfo.DataSource, CriteriaType.Id).MVList.ConvertToXmlNodes(prop_isnull ? null : prop_sql_val.ToString(), subSelectList, getItem, guid);

                    MultiValueList<XElement> multi_value = new MultiValueList<XElement>();

                    for (int i = 0; i < nodes.Length; i++)
                    {
                        // Each node is written into its own XDocument, so the stored XElement is a
                        // standalone root.
                        var document = new XDocument();
                        using (var xmlWriter = document.CreateWriter())
                        {
                            nodes[i].WriteTo(xmlWriter);
                        }
                        multi_value.Add(document.Root);
                    }

                    // The cast must match the property's declared generic type. A nullable
                    // property gets null for a NULL column, and a non-nullable one always gets the
                    // list.
                    if (itemProp.IsNullable)
                    {
                        ((Property<MultiValueList<XElement>?>)itemProp).Value = prop_isnull ? null : multi_value;
                    }
                    else
                    {
                        ((Property<MultiValueList<XElement>>)itemProp).Value = multi_value;
                    }
                }
                else
                {
                    MultiValueList<String> multi_value = new MultiValueList<string>();

                    if (!prop_isnull)
                    {
                        // Split does no trimming, so 'a,b, c' gives 'a', 'b' and ' c'; a NULL
                        // column leaves the list empty.
                        String[] list = prop_sql_val.ToString().Split(',');

                        foreach (String val in list)
                        {
                            multi_value.Add(val);
                        }
                    }

                    if (itemProp.IsNullable)
                    {
                        ((Property<MultiValueList<String>?>)itemProp).Value = prop_isnull ? null : multi_value;
                    }
                    else
                    {
                        ((Property<MultiValueList<String>>)itemProp).Value = multi_value;
                    }
                }
            }
        }
    }
}
