// Stands in for the SqlQueryCleanserAttribute of the Veracode.Attributes package (a marker read by
// a static code scanner; NuGet does not serve it). Nothing reads it at run time.
using System;

namespace Veracode.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class SqlQueryCleanserAttribute : Attribute
    {
        public SqlQueryCleanserAttribute()
        {
        }

        public SqlQueryCleanserAttribute(string description)
        {
        }
    }
}
