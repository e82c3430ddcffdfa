using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
  /// <summary>
  /// interface for delete module.
  /// </summary>
  internal interface IDelete
  {
    /// <summary>Initialize Delete module</summary>
    void Initialize();

    /// <summary>Wrapper to deleting: sets parameter flag(deleteItemImplementation) as "false"</summary>
    /// <param name="inDom">xml document</param>
    void DeleteItem(XmlDocument inDom);

    /// <summary>
    /// Deletes by type name and ids without an input document.
    /// </summary>
    void DeleteItem(string itemTypeName, IList<string> ids);

    /// <summary>
    /// Purges the item; how it behaves is controlled by instructions.
    /// </summary>
    void PurgeItem(XmlDocument inDom, XmlDocument outDom, DeleteItemInstructions instructions);

    /// <summary>
    /// Reports whether an id has been deleted.
    /// </summary>
    bool IsIdDeleted(string id);

    void DeleteItem(XmlDocument inDom, XmlDocument outDom);
  }
}
