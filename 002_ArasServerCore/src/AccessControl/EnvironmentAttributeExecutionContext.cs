namespace Aras.Server.Core.AccessControl;

/// <summary>
/// Holds execution context information for environment attribute evaluation.
/// </summary>
public class EnvironmentAttributeExecutionContext
{ }
