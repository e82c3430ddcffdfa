/*
 * Pairs a generated SQL condition with the set of join clauses it needs; the HashSet drops
 * duplicate join text.
 */
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal class GetItemVisitorResult
  {
    internal HashSet<string> JoinStatements { get; }

    internal string Sql { get; }

    public GetItemVisitorResult(HashSet<string> joinStatements, string sql)
    {
      JoinStatements = joinStatements;
      Sql = sql;
    }
  }
}
