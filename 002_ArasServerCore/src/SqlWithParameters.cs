/*
 * Pairs SQL text with the parameter collection it uses, in two mutable fields set by the
 * constructor.
 */
using System.Net.NetworkInformation;

namespace Aras.Server.Core
{
  internal  class SqlWithParameters
  {
    internal string Sql;
    internal InnovatorDBCommandParameterCollection Parameters;
    internal SqlWithParameters(string sql, InnovatorDBCommandParameterCollection parameters)
    {
      this.Sql = sql;
      this.Parameters = parameters;
    }
  }
}
