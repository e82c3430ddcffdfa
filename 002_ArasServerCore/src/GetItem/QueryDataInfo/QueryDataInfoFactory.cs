namespace Aras.Server.Core.GetItem.QueryDataInfo
{
    using System.Collections.Generic;
    using Aras.Server.Core;
    using Aras.Server.Core.Abstractions.Internal;
    using Aras.Server.Core.AccessControl.Mandatory;
    using Aras.Server.Core.GetItem.QueryDataInfo.PropertyDataSourceInfo;

    internal class QueryDataInfoFactory : IQueryDataInfoFactory
    {
        private readonly IPropertyDataSourceInfo _propertyDataSourceInfo;
        private readonly IDatabase _database;
        private readonly ILogonUserInfo _logonUserInfo;
        private readonly ISecurityPermissions _permissions;
        private readonly IEnvironmentAttributeModule _environmentAttributeModule;

        public QueryDataInfoFactory(
            IPropertyDataSourceInfo propertyDataSourceInfo,
            IDatabase database,
            ILogonUserInfo logonUserInfo,
            ISecurityPermissions permissions,
            IEnvironmentAttributeModule environmentAttributeModule)
        {
            this._propertyDataSourceInfo = propertyDataSourceInfo;
            this._database = database;
            this._permissions = permissions;
            this._environmentAttributeModule = environmentAttributeModule;
            this._logonUserInfo = logonUserInfo;
        }

        /// <summary>
        /// The child overload adds no permission parameters and reuses the parent's query context
        /// instead.
        /// </summary>
        public Aras.Server.Core.QueryDataInfo Create(ItemTypeInfo itemType, IList<SelectedColumnInfo> allColumnsInfo, Aras.Server.Core.Abstractions.Internal.IQueryDataInfo parentQueryDataInfo)
        {
            var propertiesWithEmptyDataSource = GetPropertiesWithEmptyDataSource(itemType, allColumnsInfo);
            return new Aras.Server.Core.QueryDataInfo(itemType, allColumnsInfo.Count, parentQueryDataInfo, propertiesWithEmptyDataSource);
        }

        public Aras.Server.Core.QueryDataInfo Create(ItemTypeInfo itemType, IList<SelectedColumnInfo> allColumnsInfo)
        {
            // Explicitly specify initial collection size to avoid expensive re-allocation of the buffer during initial
            // population of the collection. The initial collection size should be equal to the number of parameters
            // which are added to the collection by the following code + some expected additional parameters which will
            // be added to the collection somewhere outside of this method. The number of selected fields is specified
            // intentionally while the number of additional parameters is rough estimation (which might need to be
            // adjusted in the case of some heavy weight queries with large number of additional parameters being
            // added outside of this method).
            InnovatorDBCommandParameterCollection oParameters = new InnovatorDBCommandParameterCollection(allColumnsInfo.Count);

            // For IN clauses, need to use form like "($t_perm_tp_get, $t_perm_tp_discover)"
            var permParamGet = _database.InnDatabase.GetUniqueParameterName("$t", "perm_tp", oParameters);
            // GetUniqueParameterName checks the collection, so each name must be added before the
            // next one is generated or two names could collide.
            oParameters.Add(permParamGet, InnovatorDataType.string_, "can_get");
            var permParamDiscover = _database.InnDatabase.GetUniqueParameterName("$t", "perm_tp", oParameters);
            oParameters.Add(permParamDiscover, InnovatorDataType.string_, "can_discover");

            // For IN clauses, need to process the idenity list on the client, since we can't rewrite the clause later
            var idenListString = _permissions.UserHasRootIdentity()
                ? string.Empty
                : string.Join(",", _permissions.CurrentUserIdentitiesList);
            var idenParam = _database.InnDatabase.GetUniqueParameterName("$t", "iden_list", oParameters);
            oParameters.Add(idenParam, InnovatorDataType.text_, idenListString);

            var identityListParamName = _permissions.UserHasRootIdentity()
                ? string.Empty
                : _permissions.IdentityListId;
            var identityListParamId = _database.InnDatabase.GetUniqueParameterName("$t", "identity_list_id", oParameters);
            oParameters.Add(identityListParamId, InnovatorDataType.item_, identityListParamName);

            var curUserParam = _database.InnDatabase.GetUniqueParameterName("$t", "cur_user_id", oParameters);
            // Parameter creation order matters only for unique naming; the names are passed by
            // position to QueryDataInfo, so the constructor order must match.
            oParameters.Add(curUserParam, InnovatorDataType.item_, this._logonUserInfo.ArasUserId);

            var pwarnParam = _database.InnDatabase.GetUniqueParameterName("$t", "pwarn", oParameters);
            oParameters.Add(pwarnParam, InnovatorDataType.string_, "show_permissions_warning");
           
            var environmentAttributesIdsParam = _database.InnDatabase.GetUniqueParameterName("$t", "env_attrs", oParameters);
            oParameters.Add(environmentAttributesIdsParam, InnovatorDataType.string_, _environmentAttributeModule.SerializeEvaluatedEnvironmentAttributes());

            // Runs after the base parameters, so any names it adds stay unique against the ones
            // above.
            PermissionsInternalExtension.AddCreatorManagerOwnerIdsIfNeed(oParameters);

            var propertiesWithEmptyDataSource = GetPropertiesWithEmptyDataSource(itemType, allColumnsInfo);

            return new Aras.Server.Core.QueryDataInfo(itemType, allColumnsInfo.Count, oParameters, permParamGet, permParamDiscover,
                idenParam, identityListParamId, curUserParam, pwarnParam, environmentAttributesIdsParam, propertiesWithEmptyDataSource);
        }

        private Dictionary<string, List<string>> GetPropertiesWithEmptyDataSource(ItemTypeInfo itemType, IList<SelectedColumnInfo> allColumnsInfo)
        {
            // The cast needs the caller's list to also implement IReadOnlyList; List and arrays
            // do, while other IList types throw InvalidCastException.
            return _propertyDataSourceInfo.GetInformationAboutForPropertiesWithEmptyDataSource(itemType, (IReadOnlyList<SelectedColumnInfo>)allColumnsInfo);
        }
    }
}
