#nullable enable

namespace Aras.Server.Core.AccessControl;

/// <summary>
/// Represents an environment attribute to be evaluated.
/// </summary>
public sealed class EnvironmentAttribute
{
    /// <summary>
    /// Gets the evaluated value of the environment attribute.
    /// </summary>
    internal object? Value { get; private set; }
    
    /// <summary>
    /// Gets the name of the environment attribute.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the .NET type of the environment attribute value.
    /// </summary>
    public Type DotNetType { get; }

    /// <summary>
    /// Value starts as null and stays null until SetValue is called after evaluation.
    /// </summary>
    internal EnvironmentAttribute(string name, Type dotNetType)
    {
        Name = name;
        DotNetType = dotNetType;
    }

    /// <summary>
    /// Sets the value of the environment attribute after evaluation.
    /// </summary>
    /// <param name="value">The computed value of the environment attribute.</param>
    public void SetValue(object? value) => Value = value;
}
