/*
 * Regenerates secured functions for every item type permission returned by the factory. When
 * xProperties are supported, it then rebuilds the xProperties secured function as well.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.AccessControl;

namespace Aras.Server.Core
{
	internal class RegenerateSecuredFunctions : IInternalMethod
	{
		private readonly IXProperties _xProperties;
		private readonly IPermissions _permissions;

		public RegenerateSecuredFunctions(IPermissions permissions, IXProperties xProperties)
		{
			_permissions = permissions;
			_xProperties = xProperties;
		}

		public void Main(XmlDocument inDom, XmlDocument outDom, object eventData)
		{
			// Database errors from either step are wrapped in InnovatorServerException with the
			// original kept as inner exception. Other exceptions pass through unchanged.
			try
			{
				var permissions = GetPermissions();
				_permissions
					.ItemTypePermissionController
					.RegenerateSecuredFunctions(permissions);
				if (_xProperties.IsXPropertiesSupported)
				{
					_xProperties.RebuildSecuredFunction(null);
				}
			}
			catch (InnovatorDatabaseException ex)
			{
				throw new InnovatorServerException("Error during generate secured functions.", ex);
			}
		}

		private IReadOnlyCollection<IItemTypePermission> GetPermissions()
		{
			return _permissions
				.ItemTypePermissionFactory
				.GetAllPermissions();
		}
	}
}
