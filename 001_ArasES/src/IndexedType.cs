/*
 * Describes an item type to be indexed, with display templates, colour, icon and a list of indexed
 * properties. The constructor sets the default additional-info template, colour and icon. Their
 * setters ignore null or empty values, so these defaults can be replaced but never cleared. When
 * no subtitle template is set, one is built from a per-type default property.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Aras.ES
{
  internal class IndexedType
  {
    private string additionalInfoTemplate;
    private string subtitleTemplate;
    private string color;
    private string icon;
    private List<IndexedProperty> indexedProperties;
    /// <summary>
    /// Maps a type name to the property used for its default subtitle. Types not listed here get an
    /// empty subtitle unless one is set.
    /// </summary>
    private Dictionary<string, string> defaultSubtitleProperties =
      new Dictionary<string, string>
      {
        { "ECR", "title" },
        { "Part", "name" },
        { "Part Goal", "actual_value" },
        { "Document", "name"},
        { "ECN", "title" },
        { "PR", "title" },
        { "CAD", "name" },
        { "Product", "name" },
        { "Customer", "name" },
        { "Manufacturer Part", "name"},
      };


    public IndexedType()
    {
      additionalInfoTemplate = "${major_rev}.${generation} — ${state} — ${is_current}";
      color = "rgb(163, 163, 163);";
      icon = "../images/DefaultItemType.svg";
      indexedProperties = new List<IndexedProperty>();
    }

    public string TitleTemplate { get; set; }
    public string AdditionalInfoTemplate {
      get {
        return additionalInfoTemplate;
      }
      set {
        if (!string.IsNullOrEmpty(value)) {
          additionalInfoTemplate = value;
        }
      }
    }
    public string SubtitleTemplate {
      get {
        if (!string.IsNullOrEmpty(subtitleTemplate)) {
          return subtitleTemplate;
        }
        var propertyName = string.Empty;
        // Name must be set before this runs, since a null key makes TryGetValue throw. For Name
        // "Part" this returns "${name}", because the doubled braces in the format string are
        // literal braces.
        if (defaultSubtitleProperties.TryGetValue(Name, out propertyName)) {
          return string.Format(CultureInfo.InvariantCulture, "${{{0}}}", propertyName);
        }
        return string.Empty;
      }
      set {
        subtitleTemplate = value;
      }
    }
    public string Name { get; set; }
    public string Label { get; set; }
    public string LabelPlural { get; set; }
    public string Color {
      get {
        return color;
      }
      set {
        if (!string.IsNullOrEmpty(value)) {
          color = value;
        }
      }
    }

    public string Icon {
      get {
        return icon;
      }
      set {
        if (!string.IsNullOrEmpty(value)) {
          icon = value;
        }
      }
    }

    /// <summary>
    /// Returns the list made in the constructor, so callers add properties to it in place.
    /// </summary>
    public List<IndexedProperty> IndexedProperties {
      get {
        return indexedProperties;
      }
    }

    public override string ToString()
    {
      return Name;
    }
  }
}
