using Aras.Mediator;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core.SoapActions;

/// <summary>
/// Dispatches Soap Actions to their corresponding handlers based on the action name.
/// </summary>
internal sealed class ApplyRegisteredSoapAction : IApplySoapAction
{
    private readonly ISoapActionsRegistry _soapActionsRegistry;
    private readonly IActionsFactory _actionsFactory;
    private readonly IPermissions _permissions;
    private readonly IErrorLookup _errorLookup;
    private readonly IActionProcessor _actionProcessor;

    /// <summary>
    /// Initializes a new instance of the <see cref="ApplyRegisteredSoapAction"/> class
    /// </summary>
    /// <param name="soapActionsRegistry">Registry of supported soap actions</param>
    /// <param name="actionsFactory">Factory for creating actions</param>
    /// <param name="permissions">Instance of the permissions object</param>
    /// <param name="errorLookup">Instance of the error lookup object</param>
    /// <param name="actionProcessor">Return the object to use for processing actions</param>
    public ApplyRegisteredSoapAction(
        ISoapActionsRegistry soapActionsRegistry,
        IActionsFactory actionsFactory,
        IPermissions permissions,
        IErrorLookup errorLookup,
        IActionProcessor actionProcessor)
    {
        _permissions = permissions;
        _errorLookup = errorLookup;
        // Only the registry and factory are checked for null; the other dependencies fail later on
        // first use.
        _soapActionsRegistry = soapActionsRegistry ?? throw new ArgumentNullException(nameof(soapActionsRegistry));
        _actionsFactory = actionsFactory ?? throw new ArgumentNullException(nameof(actionsFactory));
        _actionProcessor = actionProcessor;
    }

    /// <summary>Executes the specified soap action</summary>
    /// <param name="soapActionName">Name of the soap action to run</param>
    /// <param name="inDom">Input XML document containing the soap envelope</param>
    /// <param name="outDom">Out XML document to receive the result</param>
    /// <param name="securityCheck">When set to <see langword="true"/> a check for permission for this run is performed</param>
    public void Apply(string soapActionName, System.Xml.XmlDocument inDom, System.Xml.XmlDocument outDom, bool securityCheck)
    {
        IAction action;
        if (_soapActionsRegistry.HasSoapAction(soapActionName))
        {
            // The incoming name may be an alias or differ in case; it is mapped to the registered
            // action name before the security lookup, which compares case-sensitively against that
            // name. Checking the raw name would let an alias or other casing skip the check.
            soapActionName = _soapActionsRegistry.TransformSoapActionStyle(soapActionName);
            if (securityCheck && _soapActionsRegistry.IsSecurityCheckRequired(soapActionName))
            {
                // Runs before the action is created, so a caller without administrator rights
                // never reaches the handler; the check only happens when the caller asked for it
                // and the action was registered as needing it.
                _permissions.ErrorIfNotSuperUser(soapActionName);
            }
            action = _actionsFactory.CreateSoapAction(soapActionName, inDom, outDom);

            _actionProcessor.Process(action);
        }
        else
        {
            // Unknown or null names get a general server fault in the output document instead of
            // an exception.
            string errorMessageString = _errorLookup.Lookup("ApplySoapAction_ActionNotSupported", soapActionName);
            Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, errorMessageString);
        }
    }
}
