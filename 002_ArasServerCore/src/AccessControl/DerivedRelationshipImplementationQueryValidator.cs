/*
 * Checks a QueryDefinition for comparisons between two properties whose data types differ, and
 * gathers localized error messages instead of throwing. ConditionVisitor visits query items and
 * references and hands each non-null condition to PropertyDataTypeVisitor. The two visitors share
 * one Errors list, so every mismatch found anywhere in the definition ends up in the collection
 * that Validate returns. A comparison whose operands are not both properties is not checked.
 */
using Aras.Server.Core.Abstractions.Internal;
using Aras.QueryBuilder;
using Aras.QueryBuilder.DataModel;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Aras.Server.Core.AccessControl
{
	/// <summary>
	/// The visitor and its error list are created once per validator, so errors from earlier
	/// Validate calls on the same instance stay in the returned list.
	/// </summary>
	internal class DerivedRelationshipImplementationQueryValidator
	{
		private readonly ConditionVisitor _conditionVisitor;

		public DerivedRelationshipImplementationQueryValidator(ICacheProperties propertiesCache, IErrorLookup errorLookup)
		{
			_conditionVisitor = new ConditionVisitor(propertiesCache, errorLookup);
		}

		/// <summary>
		/// Returns the live Errors list of the shared visitor; an empty list means no mismatched
		/// comparison was found.
		/// </summary>
		internal IReadOnlyCollection<string> Validate(QueryDefinition queryDefinition)
		{
			if (queryDefinition == null)
			{
				throw new ArgumentNullException(nameof(queryDefinition));
			}

			queryDefinition.Accept(_conditionVisitor);

			return _conditionVisitor.Errors;
		}

		private class ConditionVisitor : QueryDefinitionVisitor
		{
			private readonly PropertyDataTypeVisitor _propertyDataTypeVisitor;

			internal ConditionVisitor(ICacheProperties propertiesCache, IErrorLookup errorLookup)
			{
				Errors = new List<string>();
				// Passing Errors into the inner visitor is what lets messages added during
				// expression visits show up in this visitor's Errors.
				_propertyDataTypeVisitor = new PropertyDataTypeVisitor(propertiesCache, errorLookup, Errors);
			}

			internal List<string> Errors { get; }

			public override void Visit(QueryItem queryItem)
			{
				var condition = queryItem.Condition;
				if (condition == null)
				{
					return;
				}

				condition.Accept(_propertyDataTypeVisitor);
			}

			public override void Visit(QueryReference queryReference)
			{
				var condition = queryReference.Condition;
				if (condition == null)
				{
					return;
				}

				condition.Accept(_propertyDataTypeVisitor);
			}

			/// <summary>
			/// Does nothing at the definition level; only item and reference conditions are
			/// checked.
			/// </summary>
			public override void Visit(QueryDefinition queryDefinition)
			{
			}
		}

		/// <summary>
		/// Only the six comparison visits are overridden; every other expression kind keeps the
		/// empty base behaviour and adds no error.
		/// </summary>
		private class PropertyDataTypeVisitor : ExpressionVisitorEmpty
		{
			private readonly IErrorLookup _errorLookup;
			private readonly ICacheProperties _propertiesCache;
			private readonly List<string> _errors;

			internal PropertyDataTypeVisitor(ICacheProperties propertiesCache, IErrorLookup errorLookup, List<string> errors)
			{
				_propertiesCache = propertiesCache;
				_errorLookup = errorLookup;
				_errors = errors;
			}

			public override void Visit(EqualExpression expression)
			{
				Validate(expression);
			}

			public override void Visit(NotEqualExpression expression)
			{
				Validate(expression);
			}

			public override void Visit(GreaterExpression expression)
			{
				Validate(expression);
			}

			public override void Visit(GreaterOrEqualExpression expression)
			{
				Validate(expression);
			}

			public override void Visit(LessExpression expression)
			{
				Validate(expression);
			}

			public override void Visit(LessOrEqualExpression expression)
			{
				Validate(expression);
			}

			/// <summary>
			/// Example: [a].int_prop = [b].string_prop adds one message, while [a].int_prop = 5
			/// returns at the second cast because the literal is not a Property.
			/// </summary>
			private void Validate(BinaryExpression binaryExpression)
			{
				var firstProperty = binaryExpression.FirstOperand as Property;
				if(firstProperty == null)
				{
					return;
				}

				var secondProperty = binaryExpression.SecondOperand as Property;
				if(secondProperty == null)
				{
					return;
				}

				var firstPropertyInfo = ConvertToPropertyInfo(firstProperty);
				var secondPropertyInfo = ConvertToPropertyInfo(secondProperty);

				if (firstPropertyInfo.DataType != secondPropertyInfo.DataType)
				{
					// The format arguments run first name, first type, second type, second name,
					// so the lookup's placeholders must follow that order.
					var message = string.Format(CultureInfo.InvariantCulture,
						_errorLookup.Lookup("ac_IncompatiblePropertyDataType"),
						firstPropertyInfo.Name,
						DataTypesConverter.InnDataTypesToString(firstPropertyInfo.DataType),
						DataTypesConverter.InnDataTypesToString(secondPropertyInfo.DataType),
						secondPropertyInfo.Name);

					_errors.Add(message);
				}
			}

			/// <summary>
			/// Looks up metadata through the item type of the query item that owns the property, so
			/// the same name on different item types can give different data types.
			/// </summary>
			private PropertyInfo ConvertToPropertyInfo(Property property)
			{
				var itemTypeId = property.QueryItemProperty.QueryItem.ItemTypeId;
				var propertyName = property.QueryItemProperty.Name;

				return _propertiesCache.GetPropertyInfo(itemTypeId, propertyName);
			}
		}
	}
}
