/*
 * Holds the behavior type name that UpdateCheckConfig reads; it is set once and never changes.
 */
namespace Aras.Server.Core.ConfigSections
{
    internal class IntervalConfig
    {
        internal IntervalConfig(string typeName)
        {
            TypeName = typeName;
        }

        internal string TypeName { get; }
    }
}
