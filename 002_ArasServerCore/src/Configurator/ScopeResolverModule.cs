/*
 * Turns an item into a Scope by treating the item's action as a server method name. The name is
 * resolved to a method id, compiled to a type, instantiated as a ScopeBuilderBase and initialized
 * with the item and server connection. The resulting scope comes from a cached container keyed by
 * the builder's custom key. A null item gives null, and an empty action, an unknown method or a
 * compiled type that is not a ScopeBuilderBase throws ArgumentException.
 */
using System;
using System.Globalization;
using Aras.IOM;
using Aras.Server.Core.MethodInvocation;
using Aras.Server.Core.MethodInvocation.Compilers;

namespace Aras.Server.Core.Configurator
{
	internal class ScopeResolverModule : IScopeResolverModule
	{
		private readonly IServerMethodTypeCompiler _serverMethodTypeCompiler;

		private readonly ICache _cache;

		private readonly ICacheItemType _cacheItemType;

		private readonly ICacheMethod _cacheMethod;

		private readonly IServerConnection _serverConnection;

		public ScopeResolverModule(IServerConnection serverConnection,
			IServerMethodTypeCompiler serverMethodTypeCompiler, ICache cache, ICacheItemType cacheItemType,
			ICacheMethod cacheMethod)
		{
			_cache = cache;
			_cacheItemType = cacheItemType;
			_cacheMethod = cacheMethod;
			_serverMethodTypeCompiler = serverMethodTypeCompiler;
			_serverConnection = serverConnection;
		}

		public Scope BuildScope(Item item)
		{
			if (item == null)
			{
				return null;
			}

			return BuildScopeInternal(item);
		}

		private Scope BuildScopeInternal(Item scope)
		{
			ScopeBuilderBase builder = GetBuilder(scope);

			builder.Init(scope, _serverConnection);

			// The cache key is built from the custom key of the already initialized builder, and
			// the lambda builds the container from that same builder.
			return _cache.CacheDriverNotNull(CacheableScopeContainer.GetKey(builder.GetCustomKey()),
				list =>
				{
					return CacheableScopeContainer.GetInstance(builder, _cacheItemType);
				}).Scope;
		}

		private ScopeBuilderBase GetBuilder(Item scopeItem)
		{
			string scopeMethodName = scopeItem.getAction();
			if (String.IsNullOrEmpty(scopeMethodName))
			{
				throw new ArgumentException(string.Format("Item action of targetScope is empty"));
			}
			string methodId = _cacheMethod.GetMethodIdByName(scopeMethodName);
			if (String.IsNullOrEmpty(methodId))
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
					"There is no method : \"{0}\"",
					scopeMethodName));
			}

			// Activator.CreateInstance needs a parameterless constructor on the compiled type, and
			// the "as" cast yields null for any other type, which is reported below.
			var builder = Activator.CreateInstance(CompileBuilderMethod(methodId)) as ScopeBuilderBase;
			if (builder == null)
			{
				throw new ArgumentException(string.Format(CultureInfo.InvariantCulture,
					"Method \"{0}\" should use MethodTemplateName - \"CSharp:Aras.Server.Core.Configurator\"",
					scopeMethodName));
			}

			return builder;
		}

		private Type CompileBuilderMethod(string builder_method_id)
		{
			return _serverMethodTypeCompiler.DoCompile(builder_method_id);
		}
	}
}
