/*
 * Walks a policy expression and sets IsUsed when a constant is a valid environment attribute name
 * whose text after the first character matches the wanted name, ignoring case. After a match,
 * later constants are skipped, so the flag is never reset.
 */
using System;
using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Mandatory
{
  internal class IsEnvironmentAttributeUsedInPolicyVisitor : ExpressionVisitorEmpty
  {
    private readonly string _wantedEnvironmentAttributeName;

    public bool IsUsed { get; private set; }

    public IsEnvironmentAttributeUsedInPolicyVisitor(string name)
    {
      _wantedEnvironmentAttributeName = name;
    }
    
    public override void Visit(Constant value)
    {
      if (value == null)
      {
        throw new ArgumentNullException(nameof(value));
      }
      if (IsUsed)
      {
        return;
      }

      if (EnvironmentAttributeInfo.IsValidName(value.RawValue))
      {
        string attributeName = value.RawValue.Substring(1);
        IsUsed = string.Equals(attributeName, _wantedEnvironmentAttributeName, StringComparison.OrdinalIgnoreCase);
      }
    }
  }
}
