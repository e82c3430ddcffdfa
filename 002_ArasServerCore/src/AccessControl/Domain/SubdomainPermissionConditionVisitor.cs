/*
 * Walks a parsed condition and, for each equality between a property and a constant, stores the
 * constant in DeparturePermissionId or DestinationLCStateId according to the property name. Only
 * EqualExpression is overridden here.
 */
using System;

using Aras.QueryBuilder;

namespace Aras.Server.Core.AccessControl.Domain
{
    /// <summary>
    /// Returns Constant values for condition with properties from JSON schema qry_QueryItem scheme
    /// </summary>
    internal sealed class SubdomainPermissionConditionVisitor : ExpressionVisitorEmpty
    {
        public string DeparturePermissionId { get; private set; }
        public string DestinationLCStateId { get; private set; }

        public override void Visit(EqualExpression expression)
        {
            GetConstantByPropertyName(expression);
        }

        private void GetConstantByPropertyName(BinaryExpression expression)
        {
            var firstOperand = expression.FirstOperand as Property;
            var firstOperandValue = expression.FirstOperand as Constant;
            var secondOperand = expression.SecondOperand as Property;
            var secondOperandValue = expression.SecondOperand as Constant;

            // Constant = constant and property = property are rejected. Property = constant and
            // constant = property are both accepted. Any other operand shape, such as a nested
            // expression, is silently ignored.
            if (firstOperandValue != null && secondOperandValue != null)
            {
                throw new InnovatorServerException($"Unsupported format of condition xml");
            }

            if (firstOperand != null && secondOperand != null)
            {
                throw new InnovatorServerException($"Unsupported format of condition xml");
            }

            if (firstOperand != null && secondOperandValue != null)
            {
                VisitCondition(firstOperand, secondOperandValue);
            }
            else if (firstOperandValue != null && secondOperand != null)
            {
                // Operands are swapped so VisitCondition always receives the property first.
                VisitCondition(secondOperand, firstOperandValue);
            }
        }

        private void VisitCondition(Property property, Constant constant)
        {
            // Names are compared ordinally and case-sensitively, and other property names are
            // ignored. When several equalities name the same property, the last one visited
            // overwrites the earlier value.
            if (string.Equals(property.QueryItemProperty.Name, "permission_id", StringComparison.Ordinal))
            {
                DeparturePermissionId = constant.Value;
            }
            else if (string.Equals(property.QueryItemProperty.Name, "current_state", StringComparison.Ordinal))
            {
                DestinationLCStateId = constant.Value;
            }
        }
    }
}
