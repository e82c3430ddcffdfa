using Aras.Server.Core.Abstractions.Internal;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Keeps a record of all supported soap actions and their style
/// </summary>
internal sealed class SoapActionsRegistry : ISoapActionsRegistry, ISoapActionNameTransformer
{
    private readonly Dictionary<string, string> _soapActionStyledNames;
    private readonly HashSet<string> _soapActionsForSecurityCheck;

    /// <summary>
    /// Initializes a new instance of the <see cref="SoapActionsRegistry"/> class
    /// </summary>
    /// <param name="soapActionAttributes">Collection of action names</param>
    /// <param name="loggerFactory">Factory for creating instances of loggers</param>
    public SoapActionsRegistry(IEnumerable<SoapActionAttribute> soapActionAttributes, ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger<SoapActionsRegistry>();

        // Case-insensitive keys let requests match names and aliases whatever their casing.
        _soapActionStyledNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Case-sensitive on purpose: it is queried with names already converted to their
        // registered spelling.
        _soapActionsForSecurityCheck = new HashSet<string>(StringComparer.Ordinal);

        foreach (SoapActionAttribute soapActionAttribute in soapActionAttributes)
        {
            AddSoapActionRegistration(soapActionAttribute);
        }

        logger.LogDebug("{0} action names registered", _soapActionStyledNames.Count);
    }

    /// <summary>
    /// Convert the soap action style based on configuration style
    /// </summary>
    /// <param name="soapAction">Name of the action to convert</param>
    /// <returns>Name of the action in its converted style</returns>
    public string TransformSoapActionStyle(string soapAction)
    {
        if (soapAction != null)
        {
            // A name that is not registered comes back unchanged rather than failing.
            soapAction = _soapActionStyledNames.TryGetValue(soapAction, out string value)
                ? value
                : soapAction;
        }

        return soapAction;
    }

    /// <summary>
    /// Determines whether a soap action name is supported or not
    /// </summary>
    /// <param name="soapAction">Soap action name</param>
    /// <returns><code>true</code> if soap action found, otherwise <code>false</code></returns>
    public bool HasSoapAction(string soapAction)
    {
        // Null is reported as unsupported because the dictionary would throw on a null key.
        return soapAction != null && _soapActionStyledNames.ContainsKey(soapAction);
    }

    /// <summary>
    /// Determines if a soap action requires a security check before processing
    /// </summary>
    /// <param name="soapActionName">Name of the soap action</param>
    /// <returns><c>true</c> if a security check is required, otherwise <c>false</c></returns>
    public bool IsSecurityCheckRequired(string soapActionName)
    {
        return _soapActionsForSecurityCheck.Contains(soapActionName);
    }

    private void AddSoapActionRegistration(SoapActionAttribute soapActionAttribute)
    {
        // Each action name maps to itself, so a lookup by the canonical name in any casing returns
        // the registered spelling. Registering the same name or alias twice, even in another
        // casing, makes this add throw and stops construction.
        _soapActionStyledNames.Add(soapActionAttribute.ActionName, soapActionAttribute.ActionName);
        if (!string.IsNullOrWhiteSpace(soapActionAttribute.Alias))
        {
            // An alias maps to the canonical name, so for example a request for the alias resolves
            // to the action name used by the factory and security check.
            _soapActionStyledNames.Add(soapActionAttribute.Alias, soapActionAttribute.ActionName);
        }
        if (soapActionAttribute.CheckSecurity)
        {
            // Only the canonical name is stored, and with ordinal comparison, so callers must
            // transform the name first.
            _soapActionsForSecurityCheck.Add(soapActionAttribute.ActionName);
        }
    }
}
