/*
 * Reads the data_type element of a property item and passes it to the property validator. It then
 * returns the same string, so GetDataType can convert it.
 */
using System.Xml;
using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.MetaData.ItemType.Events.Property.DataType;

#nullable enable

internal sealed record ValidateDataType(XmlElement Item) : IAction<string>;

internal sealed class ValidateDataTypeHandler : IActionHandler<ValidateDataType, string>
{
   private readonly IPropertyValidator _propertyValidator;

   public ValidateDataTypeHandler(IPropertyValidator propertyValidator)
   {
      _propertyValidator = propertyValidator;
   }

   public string Invoke(ValidateDataType action)
   {
      var item = action.Item;
      // The value goes to the validator exactly as read, with no trimming or defaulting.
      string dataType = XmlHelper.GetDataTypeName(item);
      _propertyValidator.ValidateDataType(dataType);
      return dataType;
   }
}
