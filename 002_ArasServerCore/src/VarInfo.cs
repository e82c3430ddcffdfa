/*
 * Caches a Variable by name. GetInstance queries it, and the dataset constructor reads the value
 * and the latest change time. ToXml and ToAml render it as an Item element, with name and value as
 * attributes or as child elements. The cache key holds the name, RegionId and the optional id.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders;
using System;
using System.Collections;
using System.Xml;

namespace Aras.Server.Core
{
  [Serializable]
  internal class VarInfo : Aras.IOME.ICacheable
  {
    private const string RegionId = "679A68AF3B5C404FB5991EC619689ABC";

    private readonly string _id;

    private VarInfo(IInnovatorDataSet data)
      : this(
        data.GetValue<string>("id") ?? string.Empty,
        data.GetValue<string>("name") ?? string.Empty,
        data.GetValue<string>("value") ?? string.Empty)
    {
      // Actual starts at created_on and moves to modified_on only when that is set and later; for
      // example, created at 10:00 and modified at 11:00 gives 11:00.
      Actual = (DateTime)data["created_on"];

      object modifiedOn = data["modified_on"];
      if (modifiedOn != DBNull.Value && (DateTime)modifiedOn > Actual)
      {
        Actual = (DateTime)modifiedOn;
      }
    }

    private VarInfo(string id, string name, string value)
    {
      _id = id;
      Name = name;
      Value = value;
    }

    internal DateTime Actual { get; set; }

    internal string Name { get; }

    internal string Value { get; }

    internal static CacheItemTypeRegion GetItemTypeDependencies()
    {
      return new CacheItemTypeRegion(new[] { "Variable" }, RegionId);
    }

    /// <summary>
    /// An omitted id becomes an empty string, so GetKey(n) and GetKey(n, "") build the same key.
    /// </summary>
    internal static ArrayList GetKey(string name, string id = null)
    {
      return new ArrayList(5)
      {
        "GetVarInfo",
        name,
        RegionId,
        id ?? string.Empty,
      };
    }

    internal static VarInfo GetInstance(string name, string id, IInnovatorDatabase connection)
    {
      // A null connection means no lookup and a null result.
      if (connection == null)
      {
        return null;
      }

      string sql = @"
SELECT [ID], [NAME], [VALUE], [CREATED_ON], [MODIFIED_ON]
FROM [VARIABLE]" + connection.GetIsolationLevelSqlHintsForCacheQueries(true) + @"
WHERE [NAME] = @name";

      // Default when the name has no row: the caller's id and name, a null value, and Actual left
      // at its default.
      var varInfo = new VarInfo(id, name, null);
      var parameterCollection = new InnovatorDBCommandParameterCollection();
      parameterCollection.Add("@name", InnovatorDataType.string_, name);
      var innovatorDataSet = connection.ExecuteSelectCommand(sql, parameterCollection);
      if (!innovatorDataSet.Eof)
      {
        // A found row replaces the default, and its id comes from the row rather than from the
        // argument.
        varInfo = new VarInfo(innovatorDataSet);
      }
      else if (string.Equals(name, "CorporateTimeZone"))
      {
        // A missing CorporateTimeZone gets a placeholder value, with RegionId as its id.
        varInfo = new VarInfo(RegionId, "CorporateTimeZone", "UNDEFINED_TIMEZONE_NAME");
      }

      return varInfo;
    }

    /// <summary>
    /// Name and value are written as attributes here, whereas ToAml writes them as child elements.
    /// </summary>
    internal XmlElement ToXml(XmlDocument dom)
    {
      XmlElement element = dom.CreateElement("Item");
      element.SetAttribute("type", "Variable");
      element.SetAttribute("id", _id);
      element.SetAttribute("name", Name);
      element.SetAttribute("value", Value);
      return element;
    }

    internal XmlElement ToAml(XmlDocument dom)
    {
      XmlElement element = dom.CreateElement("Item");
      element.SetAttribute("type", "Variable");
      element.SetAttribute("id", _id);

      XmlElement nameElement = dom.CreateElement("name");
      nameElement.InnerText = Name;
      element.AppendChild(nameElement);

      XmlElement valueElement = dom.CreateElement("value");
      valueElement.InnerText = Value;
      element.AppendChild(valueElement);

      return element;
    }

    public string[] GetGuidsItemDependsOn()
    {
      return new[] { _id };
    }
  }
}
