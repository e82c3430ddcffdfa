using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace Aras.ES.Common
{
  /// <summary>
  /// Shared helpers of the search client: argument checks, embedded resources, XSLT and the
  /// mapping of item properties to index field names.
  /// </summary>
  public static class Utils
  {
    /// <summary>
    /// Prefix of the derived year field that a date property is faceted on.
    /// </summary>
    private const string YearFieldPrefix = "year_";

    public static void ThrowIfNull(object value, string name)
    {
      if (value == null)
      {
        throw new ArgumentNullException(name);
      }
    }

    /// <summary>
    /// Reads an embedded text resource; the name is matched against the end of the manifest
    /// resource names, with folder separators read as dots, e.g. "XSLT.RESPONSE.xslt".
    /// </summary>
    public static string GetResource(Assembly assembly, string name)
    {
      ThrowIfNull(assembly, "assembly");
      ThrowIfNull(name, "name");

      string resourceName = assembly.GetManifestResourceNames()
        .FirstOrDefault(x => string.Equals(ToDotted(x), name, StringComparison.Ordinal) || ToDotted(x).EndsWith("." + name, StringComparison.Ordinal));
      if (resourceName == null)
      {
        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Resource '{0}' is not found.", name));
      }

      using (Stream stream = assembly.GetManifestResourceStream(resourceName))
      using (var reader = new StreamReader(stream))
      {
        return reader.ReadToEnd();
      }
    }

    private static string ToDotted(string resourceName)
    {
      return resourceName.Replace('/', '.').Replace('\\', '.');
    }

    public static string ApplyXsltToXml(string xml, string xslt)
    {
      ThrowIfNull(xml, "xml");
      ThrowIfNull(xslt, "xslt");

      var transform = new XslCompiledTransform();
      using (var xsltReader = XmlReader.Create(new StringReader(xslt)))
      {
        transform.Load(xsltReader);
      }

      using (var xmlReader = XmlReader.Create(new StringReader(xml)))
      using (var output = new StringWriter(CultureInfo.InvariantCulture))
      {
        using (var writer = XmlWriter.Create(output, transform.OutputSettings))
        {
          transform.Transform(xmlReader, writer);
        }
        return output.ToString();
      }
    }

    public static string FormYearFieldName(string name)
    {
      ThrowIfNull(name, "name");
      return YearFieldPrefix + name;
    }

    public static string RemoveYearFieldPrefix(string name)
    {
      if (name != null && name.StartsWith(YearFieldPrefix, StringComparison.Ordinal))
      {
        return name.Substring(YearFieldPrefix.Length);
      }
      return name;
    }

    /// <summary>
    /// A text property that is both searched and faceted needs a second, not analyzed field,
    /// because an analyzed field facets on its tokens instead of its values.
    /// </summary>
    public static bool IsDuplicatedFieldNeeded(string dataType, bool isFacet, bool isSearch)
    {
      return isFacet && isSearch && IsTextType(dataType);
    }

    /// <summary>
    /// The exact (not analyzed) field of a property: "ai_d_{type}_{name}".
    /// </summary>
    public static string MapFieldName(string name, string dataType)
    {
      ThrowIfNull(name, "name");
      return string.Format(CultureInfo.InvariantCulture, "ai_d_{0}_{1}", GetTypeCode(dataType), name);
    }

    /// <summary>
    /// A searched text property is stored in its analyzed field "ai_t_s_{name}"; any other in its
    /// exact field.
    /// </summary>
    public static string MapFieldName(string name, string dataType, bool isSearch)
    {
      ThrowIfNull(name, "name");
      if (isSearch && IsTextType(dataType))
      {
        return string.Format(CultureInfo.InvariantCulture, "ai_t_s_{0}", name);
      }
      return MapFieldName(name, dataType);
    }

    public static string GetSHA256Hash(string value)
    {
      ThrowIfNull(value, "value");
      using (SHA256 sha = SHA256.Create())
      {
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        var result = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash)
        {
          result.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }
        return result.ToString();
      }
    }

    private static bool IsTextType(string dataType)
    {
      switch (dataType)
      {
        case "string":
        case "text":
        case "ml_string":
        case "mv_list":
        case "list":
        case "filter list":
        case "md5":
        case "sequence":
          return true;
        default:
          return false;
      }
    }

    private static string GetTypeCode(string dataType)
    {
      switch (dataType)
      {
        case "integer":
          return "i";
        case "float":
        case "decimal":
          return "f";
        case "date":
          return "dt";
        case "boolean":
          return "b";
        default:
          return "s";
      }
    }
  }
}
