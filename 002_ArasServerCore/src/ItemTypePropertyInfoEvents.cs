/*
 * Checks and normalizes Property items when they are added or updated, and runs one extra check
 * after an add. BeforeAdd first runs the base handler. It then checks the data type and
 * is_federated together and lowercases and validates the name. Next it applies rules for specific
 * data types, and finally sets the stored length. BeforeUpdate checks the data type and reconciles
 * is_federated before running the base handler. When the request omits data_type or is_federated,
 * the missing value is read from the stored row so the pair can still be checked together.
 * AfterAdd only acts on properties whose data type is item.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
/// A set of predefined methods to handle [Property](xref:Aras.Server.Core.ServerMetadata.ItemTypes.Property) events.
/// It extends the common handler for item types.
/// </summary>
internal class ItemTypePropertyInfoEvents : ItemTypeInfoEvents
{
    internal ItemTypePropertyInfoEvents(ItemTypeInfo itemTypeInfoModel)
        : base(itemTypeInfoModel)
    {
    }

    internal override void BeforeAdd(XmlElement item, XmlDocument errorDom, IErrorLookup errorLookup,
        IPropertyValidator propertyValidator, IAddItem addItem, ITransaction transaction,
        ICacheItemType cacheItemType, ICacheProperties cacheProperties, ICache cache, IGuidModule guid)
    {
        base.BeforeAdd(item, errorDom, errorLookup, propertyValidator, addItem, transaction, cacheItemType,
            cacheProperties, cache, guid);

        // The raw data_type string is checked before it is converted, so an invalid type fails
        // before is_federated is examined.
        var dataType = GetDataType(item, propertyValidator);
        var isFederated = BaseXml.GetNodeElement(item, "is_federated");
        propertyValidator.ValidateIsFederatedProperty(isFederated, dataType);
        // is_federated is written back only when the request supplied it; a missing value is left
        // missing.
        if (isFederated != null)
        {
            XmlItem.SetItemProperty(item, "is_federated", isFederated);
        }

        // The name is lowercased with the invariant culture, so "Global_Version" becomes
        // "global_version"; a missing name becomes an empty string and is judged by
        // IsPropertyNameValid.
        var name = BaseXml.GetNodeElement(item, "name")?.ToLowerInvariant() ?? string.Empty;

        if (!propertyValidator.IsPropertyNameValid(name))
        {
            var message = errorLookup.Lookup("BeforePropertyAdd_PropNameInvalid", name);
            Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, message);

            // Returning here after recording the fault skips the type rules and the stored-length
            // step, and the lowercased name is not written.
            return;
        }
        // The lowercased name is written back, so it is the name that gets saved and that the
        // global_version check below compares against.
        XmlItem.SetItemProperty(item, "name", name);

        switch (dataType)
        {
            // An md5 property is rejected whenever keyed_name_order has any non-empty value.
            case InnovatorDataType.md5_:
                //don't allow to create md5 properties with keyed name order
                if (!string.IsNullOrEmpty(BaseXml.GetNodeElement(item, "keyed_name_order")))
                {
                    string message = errorLookup.Lookup("Property_FieldRestricted", "Keyed Name Order", name, "MD5");
                    Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, message);

                    return;
                }

                break;
            //Properties can only be created with this type
            //IF they are named 'global_version'.
            //Furthermore, they are implicitly set to read only.
            case InnovatorDataType.global_version_:
            {
                // Because the name was lowercased above, only the exact text "global_version"
                // passes here, whatever case the client sent.
                if (string.IsNullOrEmpty(name) || !name.Equals("global_version", StringComparison.OrdinalIgnoreCase))
                {
                    var message = errorLookup.Lookup("Property_InvalidName_GlobalVersion");
                    Soap.SetErrorMessage(errorDom, FaultCodes.Aras_GeneralServerFault, message);

                    return;
                }

                XmlItem.SetItemProperty(item, "readonly", "1");
                break;
            }
        }

        // This step is reached only when no earlier check has returned with a fault.
        item.SetPropertyStoredLengthIfNeed(dataType, BaseXml.GetNodeElement(item, "stored_length"));
    }

    internal override void AfterAdd(XmlElement item, ref string itemTypeTableName, ICache cache,
        ICacheItemType cacheItemType, ICacheList cacheList, IDatabase db,
        IAddItem addItem, IGetItem getItem, IErrorLookup errorLookup, IPermissions permissions,
        IPropertyValidator propertyValidator)
    {
        // The data_type text is compared case-insensitively, so "Item" and "ITEM" also trigger the
        // validator call with data_source and source_id.
        if (string.Equals(GetDataTypeName(item), "item", StringComparison.OrdinalIgnoreCase))
        {
            propertyValidator.CheckThatItemPropertyIsNotOfTypeInBasketTask(BaseXml.GetNodeElement(item, "data_source"),
                BaseXml.GetNodeElement(item, "source_id"));
        }
    }

    internal override void BeforeUpdate(UpdateItemInstructions instructions, XmlElement item,
        UpdatedItemInfoFromDb itemInfoFromDb, IDatabase db, IErrorLookup errorLookup,
        ITransaction transaction, ICache сache, IDelete deleteItem, IAddItem addItem, IGetItem getItem,
        IPermissions permissions, IGuidModule guid, ITokenProtectedFunctions tokenProtectedFunctions,
        IPropertyValidator propertyValidator)
    {
        // The data type is checked first so that a bad type is reported before is_federated is
        // reconciled or the base update logic runs.
        ValidateDataType(item, propertyValidator);
        HandleIsFederatedBeforeUpdate(item, getItem, propertyValidator);

        base.BeforeUpdate(instructions, item, itemInfoFromDb, db, errorLookup, transaction, сache, deleteItem, addItem,
            getItem, permissions, guid, tokenProtectedFunctions, propertyValidator);
    }

    private void HandleIsFederatedBeforeUpdate(XmlElement item, IGetItem getItem, IPropertyValidator propertyValidator)
    {
        var inputIsFederated = BaseXml.GetNodeElement(item, "is_federated");
        var inputDataType = GetDataTypeName(item);
        // When the request carries neither data_type nor is_federated, nothing is reconciled and
        // the database is not read.
        if (inputDataType != null || inputIsFederated != null)
        {
            var itemId = BaseXml.GetNodeElement(item, "id");
            var (dataType, isFederated) =
                ActualizeDataTypeAndIsFederated(itemId, inputDataType, inputIsFederated, getItem);
            propertyValidator.ValidateIsFederatedProperty(isFederated, dataType);
            XmlItem.SetItemProperty(item, "is_federated", isFederated);
        }
    }

    private static InnovatorDataType GetDataType(XmlElement item, IPropertyValidator propertyValidator) =>
        DataTypesConverter.StringToInnDataTypes(ValidateDataType(item, propertyValidator));

    private static string ValidateDataType(XmlElement item, IPropertyValidator propertyValidator)
    {
        var dataTypeName = GetDataTypeName(item);
        propertyValidator.ValidateDataType(dataTypeName);
        return dataTypeName;
    }

    private static string GetDataTypeName(XmlElement item)
    {
        return BaseXml.GetNodeElement(item, "data_type");
    }

    private (InnovatorDataType dataType, string isFederated) ActualizeDataTypeAndIsFederated(string propertyId,
        string dataTypeName, string isFederatedAttribute, IGetItem getItem)
    {
        // The database is read only when one value is missing. For example, a request with
        // is_federated "1" and no data_type gets data_type from the stored row and is checked as
        // that type paired with "1".
        if (dataTypeName == null || isFederatedAttribute == null)
        {
            var (dataTypeFromDb, isFederatedFromDb) = GetDataTypeIsFederatedFromDb(propertyId, getItem);
            if (dataTypeName == null)
            {
                dataTypeName = dataTypeFromDb;
            }

            if (isFederatedAttribute == null)
            {
                isFederatedAttribute = isFederatedFromDb;
            }
        }

        return (DataTypesConverter.StringToInnDataTypes(dataTypeName), isFederatedAttribute);
    }

    private (string typeName, string isFederated)
        GetDataTypeIsFederatedFromDb(string propertyId, IGetItem getItem)
    {
        // Only data_type and is_federated are fetched, by property id, using this handler's
        // ItemTypeInfoModel.
        IInnovatorDataSet dbItem = getItem.GetItemInfoFromDatabaseById(
            ItemTypeInfoModel, new List<string> { "data_type", "is_federated" },
            propertyId);
        var dataTypeName = dbItem.GetValue<string>("data_type");
        var isFederated = dbItem.GetValue<string>("is_federated");
        return (dataTypeName, isFederated);
    }
}
