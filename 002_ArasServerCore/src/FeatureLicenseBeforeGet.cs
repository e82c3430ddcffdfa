/*
 * Sets request-scoped flags that say whether a feature-license get asks for
 * additional_license_data or secure_id, judged from the request item's select attribute. An empty
 * select and "*" both count as selecting everything, so both flags are set for them.
 */
using System;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core;

/// <summary>
///   Marks whether a feature-license get selects additional_license_data or secure_id, so
///   the generator includes those columns.
/// </summary>
internal class FeatureLicenseBeforeGet: IInternalMethod
{
  private readonly IContextState _requestState;
  private readonly IErrorLookup _errorLookup;

  public FeatureLicenseBeforeGet(
    IContextState requestState,
    IErrorLookup errorLookup)
  {
    _requestState = requestState;
    _errorLookup = errorLookup;
  }
  
  /// <inheritdoc />
  public void Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    var selectAttribute = Soap.GetNotNullRequestItem(inDom, _errorLookup).GetAttribute("select");

    // The field-name match is a case-insensitive substring test, so a select such as
    // "name,Secure_ID" still sets the flag. The test for "*" is exact, so " *" does not count as
    // selecting everything.
    if (string.IsNullOrEmpty(selectAttribute) || 
        string.Equals(selectAttribute, "*", StringComparison.Ordinal) || 
        selectAttribute.IndexOf("additional_license_data", StringComparison.OrdinalIgnoreCase) > -1)
    {
      // Only true is ever written here. When the column is not selected, the key is left untouched
      // rather than set to false.
      _requestState["isAdditionalDataSelected"] = true;
    }

    if (string.IsNullOrEmpty(selectAttribute) || 
        string.Equals(selectAttribute, "*", StringComparison.Ordinal) || 
        selectAttribute.IndexOf("secure_id", StringComparison.OrdinalIgnoreCase) > -1)
    {
      _requestState["isSecureIdSelected"] = true;
    }
  }
}
