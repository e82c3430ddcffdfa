/*
 * Pairs an SQL fragment with the column identifiers whose values the access-level combining SQL
 * compares.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl
{
	internal sealed class AccessControlStatement
	{
		public AccessControlStatement(
			IReadOnlyList<string> identifiers, string sql)
		{
			Identifiers = identifiers;
			Sql = sql;
		}

		public string Sql { get; }
		public IReadOnlyList<string> Identifiers { get; }
	}
}
