/*
 * String helpers for building SQL text: doubling quotes inside literals, bracketing object names
 * with doubled closing brackets, and joining schema and object names.
 */
using System;
using Veracode.Attributes;

namespace Aras.Server.Core.DBClasses
{
	internal static class SqlQueryHelper
	{
		[SqlQueryCleanser("Replaces \"'\" by \"''\". Does not allow injection through string literal.")]
		internal static string EscapeString(this string strIn)
		{
			string str = null;
			// Null input returns null.
			if (strIn != null)
			{
				str = strIn.Replace("'", "''");
			}
			return str;
		}

		internal static string WrapStringInQuotes(string targetString)
		{
			return "'" + targetString + "'";
		}

		[SqlQueryCleanser("Replaces \"]\" by \"]]\" and wraps value around in []. Does not allow injection through db object name.")]
		internal static string EncloseInSquareBrackets(this string name)
		{
			// For the name a]b this returns [a]]b].
			return "[" + name.Replace("]", "]]") + "]";
		}
		
		internal static string GetSafeDbObjNameWithSchemaName(string schemaName, string objectName)
		{
			return EncloseInSquareBrackets(schemaName) + "." + EncloseInSquareBrackets(objectName);
		}

		internal static string GetSafeDbObjectName(string name)
		{
			// Null becomes [], and names are upper-cased first, so order becomes [ORDER].
			return EncloseInSquareBrackets((name??string.Empty).ToUpperInvariant());
		}
	}
}
