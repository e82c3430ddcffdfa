using System;
using System.Collections.Generic;
using Aras.IOME;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.AccessControl.Mandatory;

/// <summary>
/// Gives each environment attribute its value for the current request: the attribute's get-value
/// method runs with an <see cref="EnvironmentAttribute"/> of the attribute's name and .NET type as
/// its event arguments, and the value the method sets on it is the attribute's value. The methods
/// run without a permission check, since they serve the access check itself.
/// </summary>
internal sealed class EnvironmentAttributeEvaluator : IEnvironmentAttributeEvaluator
{
    private readonly IMethodEvaluator _methodEvaluator;

    public EnvironmentAttributeEvaluator(IMethodEvaluator methodEvaluator)
    {
        _methodEvaluator = methodEvaluator;
    }

    public IReadOnlyCollection<EvaluatedEnvironmentAttribute> Execute(IEnumerable<EnvironmentAttributeInfo> attributes)
    {
        var evaluatedAttributes = new List<EvaluatedEnvironmentAttribute>();
        foreach (EnvironmentAttributeInfo attributeInfo in attributes)
        {
            var attribute = new EnvironmentAttribute(attributeInfo.Name, GetDotNetType(attributeInfo.Type));
            CacheMethodInfo method = _methodEvaluator.CacheMethod.GetMethodInfo(attributeInfo.GetValueMethodId);
            _methodEvaluator.Invoke(method, this, attribute, CheckPermissionsMode.NoCheck);
            evaluatedAttributes.Add(new EvaluatedEnvironmentAttribute(attributeInfo, attribute.Value));
        }

        return evaluatedAttributes;
    }

    /// <summary>
    /// The types an evaluated attribute can be written as (see EvaluatedEnvironmentAttribute).
    /// </summary>
    private static Type GetDotNetType(InnovatorDataType type)
    {
        return type switch
        {
            InnovatorDataType.integer_ => typeof(int),
            InnovatorDataType.boolean_ => typeof(bool),
            InnovatorDataType.string_ => typeof(string),
            _ => throw new NotSupportedException($"Environment attributes of type {type} are not supported."),
        };
    }
}
