/*
 * Builds a fresh VaultResponseProcessor for each request document and hands it the services this
 * module holds. Every field is set once in the constructor and is only passed on, so processors
 * share these services while each one is bound to its own inDom.
 */
#nullable enable

using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Replication;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
  internal class VaultResponseModule : IVaultResponseModule
  {
    private readonly IApplyAml _applyAml;
    private readonly IApplyItem _applyItem;
    private readonly ICacheInnovatorVariables _cacheVarInfo;
    private readonly IInnovatorContext _contextII;
    private readonly IDatabase _database;
    private readonly IErrorLookup _errorLookup;
    private readonly IServerConnection _iomConnection;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IVaultServerHelper _vaultServerHelper;
    private readonly ISessionI18nProvider _sessionI18NProvider;
    private readonly ISecurityPermissions _secPermissions;

    /// <summary>
    /// All eleven dependencies are stored without checks or transformation.
    /// </summary>
    public VaultResponseModule(
      IApplyAml applyAml,
      IApplyItem applyItem,
      ICacheInnovatorVariables cacheVarInfo,
      IInnovatorContext contextII,
      IDatabase database,
      IErrorLookup errorLookup,
      IServerConnection iomConnection,
      ILoggerFactory loggerFactory,
      IVaultServerHelper vaultServerHelper,
      ISessionI18nProvider sessionI18NProvider,
      ISecurityPermissions secPermissions)
    {
      _applyAml = applyAml;
      _applyItem = applyItem;
      _cacheVarInfo = cacheVarInfo;
      _contextII = contextII;
      _database = database;
      _errorLookup = errorLookup;
      _iomConnection = iomConnection;
      _loggerFactory = loggerFactory;
      _vaultServerHelper = vaultServerHelper;
      _sessionI18NProvider = sessionI18NProvider;
      _secPermissions = secPermissions;
    }

    /// <summary>
    /// Nothing is cached here: each call constructs and returns a new processor, so two calls with
    /// the same inDom still yield two separate instances.
    /// </summary>
    public IVaultResponseProcessor GetVaultResponseProcessor(System.Xml.XmlDocument inDom)
    {
      // The arguments are positional, and the connection comes before the error lookup here,
      // unlike in this constructor's order; any change must match VaultResponseProcessor's
      // parameter list.
      return new VaultResponseProcessor(
        inDom,
        _applyAml,
        _applyItem,
        _cacheVarInfo,
        _contextII,
        _database,
        _iomConnection,
        _errorLookup,
        _loggerFactory,
        _vaultServerHelper,
        _sessionI18NProvider,
        _secPermissions);
    }
  }
}
