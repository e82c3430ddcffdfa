namespace Aras.Server.Core.AccessControl;

/// <summary>
/// The exception that is thrown when an error condition occurs while evaluating
/// an environment attribute.
///</summary>
[Serializable]
public sealed class InvalidEnvironmentAttributeTypeException : Exception
{
    /// <summary>
    /// Initializes a new instance of the InvalidEnvironmentAttributeTypeException class.
    /// </summary>
    public InvalidEnvironmentAttributeTypeException()
    {
    }

    /// <summary>
    /// Initializes a new instance of the InvalidEnvironmentAttributeTypeException class.
    /// </summary>
    /// <param name="message">The message that describes the error.</param>
    public InvalidEnvironmentAttributeTypeException(string message) : base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the InvalidEnvironmentAttributeTypeException class.
    /// </summary>
    /// <param name="message"> The message that describes the error.</param>
    /// <param name="innerException">The exception that is the cause of the current exception.</param>
    public InvalidEnvironmentAttributeTypeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
