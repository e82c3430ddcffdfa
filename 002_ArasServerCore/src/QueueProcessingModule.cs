#nullable enable

using Aras.IOM;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;
using Aras.Server.Licensing;
using Aras.Server.Replication;
using Microsoft.Extensions.Logging;

namespace Aras.Server.Core
{
  /// <summary>
  /// Holds the services a replication queue cycle needs and hands them to a new
  /// QueueProcessingCycle for each request.
  /// </summary>
  internal class QueueProcessingModule : IQueueProcessingModule
  {
    private readonly ICacheItemType _cacheItemType;
    private readonly ICacheProperties _cacheProperties;
    private readonly ICacheInnovatorVariables _cacheVarInfo;
    private readonly IErrorLookup _errorLookup;
    private readonly IGuidModule _guid;
    private readonly IDatabase _database;
    private readonly IServerConnection _iomConnection;
    private readonly ILicenseManager _licenseManager;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogonUserInfo _logonUserInfo;
    private readonly IMethodEvaluator _methodEvaluator;
    private readonly IServerEnvironment _serverEnvironment;
    private readonly IVaultServer _vaultServer;
    private readonly ITransactionManager _transactionManager;
    private readonly ISessionI18nProvider _sessionI18NProvider;
    private readonly ISecurityPermissions _secPermissions;

    public QueueProcessingModule(
      ICacheItemType cacheItemType,
      ICacheProperties cacheProperties,
      ICacheInnovatorVariables cacheVarInfo,
      IDatabase database,
      IErrorLookup errorLookup,
      IGuidModule guid,
      IServerConnection iomConnection,
      ILicenseManager licenseManager,
      ILoggerFactory loggerFactory,
      ILogonUserInfo logonUserInfo,
      IMethodEvaluator methodEvaluator,
      IServerEnvironment serverEnvironment,
      IVaultServer vaultServer,
      ITransactionManager transactionManager,
      ISessionI18nProvider sessionI18NProvider,
      ISecurityPermissions secPermissions)
    {
      _cacheItemType = cacheItemType;
      _cacheProperties = cacheProperties;
      _cacheVarInfo = cacheVarInfo;
      _database = database;
      _errorLookup = errorLookup;
      _guid = guid;
      _iomConnection = iomConnection;
      _licenseManager = licenseManager;
      _loggerFactory = loggerFactory;
      _logonUserInfo = logonUserInfo;
      _methodEvaluator = methodEvaluator;
      _serverEnvironment = serverEnvironment;
      _vaultServer = vaultServer;
      _transactionManager = transactionManager;
      _sessionI18NProvider = sessionI18NProvider;
      _secPermissions = secPermissions;
    }

    /// <summary>
    /// Each call builds a new cycle bound to the given inDom, so cycles share the services but
    /// never request state. The argument order must follow the QueueProcessingCycle constructor,
    /// since several parameters may share a type.
    /// </summary>
    public QueueProcessingCycle GetQueueProcessingCycle(System.Xml.XmlDocument inDom)
    {
      return new QueueProcessingCycle(
        inDom,
        _cacheItemType,
        _cacheProperties,
        _cacheVarInfo,
        _database,
        _errorLookup,
        _guid,
        _iomConnection,
        _licenseManager,
        _loggerFactory,
        _logonUserInfo,
        _methodEvaluator,
        _serverEnvironment,
        _vaultServer,
        _transactionManager,
        _sessionI18NProvider,
        _secPermissions);
    }
  }
}
