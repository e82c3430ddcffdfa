/*
 * Defines a memberless marker attribute for assemblies, modules, types, methods, fields,
 * properties, events, parameters and return values, allowed once per target and not inherited.
 */
using System;

namespace Microsoft.CodeAnalysis
{
	[AttributeUsage(
		AttributeTargets.Assembly |
		AttributeTargets.Class |
		AttributeTargets.Delegate |
		AttributeTargets.Enum |
		AttributeTargets.Event |
		AttributeTargets.Field |
		AttributeTargets.Interface |
		AttributeTargets.Method |
		AttributeTargets.Module |
		AttributeTargets.Parameter |
		AttributeTargets.Property |
		AttributeTargets.ReturnValue |
		AttributeTargets.Struct,
		AllowMultiple = false,
		Inherited = false)]
	internal sealed class EmbeddedAttribute : Attribute
	{
	}
}
