/*
 * Adds an is_private ne 1 criterion to an Item query so private rows are masked. Several cases
 * leave the query unchanged: a query with an id attribute, a query with a relationship_type
 * attribute, and a query whose id or is_private=1 criteria belong to a Permission item.
 */
using System;
using System.Xml;

namespace Aras.Server.Core;

/// <summary>
///   Rewrites an Item query to restrict it to non-private results, unless the query
///   explicitly references permissions (which are themselves private).
/// </summary>
internal class FilterPrivatePermission : IInternalMethod
{
  /// <inheritdoc />
  void IInternalMethod.Main(
    XmlDocument inDom,
    XmlDocument outDom,
    object eventData)
  {
    IInternalMethod_Main(inDom);
  }

  private static void IInternalMethod_Main(XmlDocument inDom)
  {
    var root = (XmlElement)inDom.SelectSingleNode("/Item");
    // A request by id is never masked.
    var maskPrivatePermissions = !root.HasAttribute("id");
    if (maskPrivatePermissions)
    {
      var nodeList = root.SelectNodes("self::Item//id");
      for (var i = 0; i < nodeList.Count; i++)
      {
        var item = nodeList.Item(i);
        var parentNode = item.ParentNode;
        // Climbs past any AND/OR wrappers so that item.ParentNode ends up as the element that owns
        // the criterion.
        while (string.Equals(parentNode.LocalName, "AND", StringComparison.Ordinal) || string.Equals(parentNode.LocalName, "OR", StringComparison.Ordinal))
        {
          item = item.ParentNode;
          parentNode = item.ParentNode;
        }
        // An id criterion set on a Permission item turns masking off.
        if (item.ParentNode.SelectSingleNode("self::Item[@type='Permission']") != null)
        {
          maskPrivatePermissions = false;
        }
      }
      if (maskPrivatePermissions)
      {
        nodeList = root.SelectNodes("self::Item[@relationship_type]");
        if (nodeList.Count > 0)
        {
          maskPrivatePermissions = false;
        }
        // Only is_private=1 compared with eq, like or no condition counts. An is_private=1 inside
        // a Permission item turns masking off.
        nodeList = root.SelectNodes("self::Item//is_private[.='1' and (@condition='eq' or @condition='like' or not(@condition))]");
        for (var i = 0; i < nodeList.Count; i++)
        {
          var item = nodeList.Item(i);
          var parentNode = item.ParentNode;
          while (string.Equals(parentNode.LocalName, "AND", StringComparison.Ordinal) || string.Equals(parentNode.LocalName, "OR", StringComparison.Ordinal))
          {
            item = item.ParentNode;
            parentNode = item.ParentNode;
          }
          if (item.ParentNode.SelectSingleNode("self::Item[@type='Permission']") != null)
          {
            maskPrivatePermissions = false;
          }
        }
      }
    }
    if (maskPrivatePermissions)
    {
      // The criterion is appended to the root Item only, never to nested items.
      var xmlElem = inDom.CreateElement("is_private");
      xmlElem.SetAttribute("condition", "ne");
      xmlElem.InnerText = "1";
      inDom.SelectSingleNode("/Item")
        .AppendChild(xmlElem);
    }
  }
}
