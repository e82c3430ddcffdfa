// Stands in for the CRLFCleanserAttribute of the Veracode.Attributes package (a marker read by a
// static code scanner; NuGet does not serve it). Nothing reads it at run time.
using System;

namespace Veracode.Attributes
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class CRLFCleanserAttribute : Attribute
    {
    }
}
