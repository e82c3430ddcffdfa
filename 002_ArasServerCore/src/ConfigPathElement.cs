/*
 * Holds four strings set once by the constructor and exposed as read-only properties: a name, a
 * subselect, a sub config path and a subselect string for it.
 */
namespace Aras.Server.Core
{
    internal class ConfigPathElement
    {
        public ConfigPathElement(string name, string subSelect, string subConfigPath, string subSelectStr4SubConfigPath)
        {
            Name = name;
            Subselect = subSelect;
            SubConfigPath = subConfigPath;
            SubSelectStr4SubConfigPath = subSelectStr4SubConfigPath;
        }

        internal string Name { get; }

        internal string Subselect { get; }

        internal string SubConfigPath { get; }

        internal string SubSelectStr4SubConfigPath { get; }
    }
}
