/*
 * Declares the stages that turn MAC conditions into checks. A parser yields QueryBuilder
 * expressions along with errors. A compiler and visitors work per item type, and a lambda
 * collector produces a boolean delegate over two items with properties. SQL and method code
 * generators emit text. CurrentEntityType tells generators whether an attribute belongs to the
 * current item or the current user.
 */
using System;
using System.Collections.Generic;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal enum CurrentEntityType
	{
		/// <summary>
		/// CurrentItem is the zero value and so the default.
		/// </summary>
		CurrentItem = 0,
		CurrentUser = 1,
	}

	internal interface IEnvironmentAttributeModuleInternal : IEnvironmentAttributeModule
	{
		/// <summary>
		/// Adds an argument-free evaluation step to the public module.
		/// </summary>
		void EvaluateEnvironmentAttributes();
	}

	internal interface IItemAttributeSqlGenerator
	{
		string Generate(ItemAttributeInfo itemAttribute, ItemTypeInfo itemType, CurrentEntityType currentEntityType);
	}

	internal interface IItemPropertiesExpressionVisitorCreator
	{
		ItemPropertiesExpressionVisitor Create(CurrentEntityType entityType, ItemTypeInfo itemTypeInfo);
	}

	internal interface IMacConditionCompiler
	{
		GetItemVisitorResult Compile(MacCondition condition, ItemTypeInfo itemTypeInfo);
	}

	internal interface IMacConditionParser
	{
		Aras.QueryBuilder.QueryDefinitionParser Parser { get; }

		/// <summary>
		/// Errors come back through the out list, so callers read it along with the returned
		/// expression.
		/// </summary>
		Aras.QueryBuilder.Expression Parse(MacCondition condition, out IList<string> errors);
	}

	internal interface IMacCsharpExpressionVisitorCreator
	{
		MacCsharpExpressionVisitor Create(ItemTypeInfo itemTypeInfo);
	}

	internal interface IMacPolicyLambdasCollector
	{
		/// <summary>
		/// The returned delegate takes two ItemWithProperties values and answers true or false for
		/// the policy.
		/// </summary>
		Func<ItemWithProperties, ItemWithProperties, bool> CreateLambdaByMacPolicy(MacPolicy macPolicy, ItemTypeInfo itemTypeInfo);
	}

	internal interface IMacPolicyPropertiesCollector
	{
		/// <summary>
		/// Item properties are collected per item type; the user-side method takes only the
		/// conditions.
		/// </summary>
		MacPropertiesContainer CollectItemProperties(IEnumerable<MacCondition> discoverAndGetConditions, ItemTypeInfo itemTypeInfo);

		MacPropertiesContainer CollectUserProperties(IEnumerable<MacCondition> discoverAndGetConditions);
	}

	internal interface IMethodCodeGenerator
	{
		string Generate(Aras.QueryBuilder.MethodCallExpression expression, MethodGeneratorContext context);
	}

	internal interface IMethodCodeGeneratorProvider
	{
		/// <summary>
		/// Picks a generator for a method call, and the chosen generator then writes the code
		/// through Generate.
		/// </summary>
		IMethodCodeGenerator GetMethod(Aras.QueryBuilder.MethodCallExpression methodCallExpression);
	}

	internal interface IQueryItemToItemTypeConverter
	{
		ItemTypeInfo ConvertToItemTypeInfo(string queryItemAlias, string queryItemItemTypeId, MethodGeneratorContext context);
	}
}
