/*
 * Describes one SharePoint list field read from a Field element and maps its SharePoint type to an
 * InnType. The static list of standard field names is what SPDocumentLibrary requests when no
 * fields are given, and IsStandard checks a field against it.
 */
using System.Linq;
using System.Xml;

namespace Aras.Tools
{
    public class SPField
    {
        /// <summary>
        /// Internal field names, in which spaces appear encoded as _x0020_.
        /// </summary>
        private static readonly string[] _stdFields = { "ID", "GUID", "FileLeafRef", "FileDirRef", "ServerUrl", "Created_x0020_By", "Created", "Modified_x0020_By", "Modified", "File_x0020_Size" };

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string SPType { get; private set; }
        public InnType InnovatorType { get; private set; }

        internal static string[] StandardFields
        {
            get { return _stdFields; }
        }

        public bool IsStandard
        {
            // Case-sensitive comparison against the standard names.
            get { return _stdFields.Any(fieldName => Name == fieldName); }
        }

        internal SPField(XmlNode fNode)
        {
            // The ID, Name and Type attributes must all exist; Name is assigned before
            // SPTypeToInnType runs because its Lookup case reads it.
            Id = fNode.Attributes["ID"].Value;
            Name = fNode.Attributes["Name"].Value;
            SPType = fNode.Attributes["Type"].Value;
            InnovatorType = SPTypeToInnType(SPType);
        }

        /// <summary>
        /// Integer and Boolean map directly, Number and Currency to Float, and DateTime to Date;
        /// Lookup gives Integer only for File_x0020_Size and otherwise String, the same as every
        /// other type.
        /// </summary>
        private InnType SPTypeToInnType(string type)
        {
            switch (type)
            {
                case "Integer":
                    return InnType.Integer;
                case "Boolean":
                    return InnType.Boolean;
                case "Number":
                case "Currency":
                    return InnType.Float;
                case "DateTime":
                    return InnType.Date;
                case "Lookup":
                    if (Name != null && Name == "File_x0020_Size")
                    {
                        return InnType.Integer;
                    }
                    break;
                default:
                    return InnType.String;
            }
            return InnType.String;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
