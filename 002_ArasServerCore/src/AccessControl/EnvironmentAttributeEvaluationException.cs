namespace Aras.Server.Core.AccessControl;

/// <summary>
/// The exception that is thrown when an error condition occurs while evaluating
/// an environment attribute.
///</summary>
[Serializable]
public sealed class EnvironmentAttributeEvaluationException : Exception
{
    /// <summary>
    /// Gets the name of the environment attribute.
    /// </summary>
    public string? EnvironmentAttributeName { get; }
    
    /// <summary>
    /// Initializes a new instance of the EnvironmentAttributeEvaluationException class.
    /// </summary>
    public EnvironmentAttributeEvaluationException()
    { }

    /// <summary>
    /// Initializes a new instance of the EnvironmentAttributeEvaluationException class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public EnvironmentAttributeEvaluationException(string message) : base(message)
    { }

    /// <summary>
    /// Initializes a new instance of the EnvironmentAttributeEvaluationException class.
    /// </summary>
    /// <param name="message"> The message that describes the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public EnvironmentAttributeEvaluationException(string message, Exception innerException)
        : base(message, innerException)
    { }
    
    /// <summary>
    /// Ties the failure to a named environment attribute; the public constructors leave
    /// EnvironmentAttributeName null, so readers of the property must handle null.
    /// </summary>
    internal EnvironmentAttributeEvaluationException(string message, string environmentAttributeName, Exception innerException)
        : base(message, innerException)
    {
        EnvironmentAttributeName = environmentAttributeName;
    }
}
