/*
 * Resolves action handlers from the Autofac lifetime scope by a keyed lookup, where each key pairs
 * the action string with a category: Item, Relationship or Soap. The public methods differ only in
 * the handler interface they request and the category they pass.
 */
using Autofac;
using Aras.Server.Core.ApplyItem;

namespace Aras.Server.Core
{
	internal class AutofacActionHandlersFactory : IActionHandlersFactory
	{
		private readonly ILifetimeScope _lifetimeScope;

		public AutofacActionHandlersFactory(ILifetimeScope lifetimeScope)
		{
			_lifetimeScope = lifetimeScope;
		}

		public IActionHandler CreateHandlerForAction(string actionString)
		{
			return CreateHandler<IActionHandler>(actionString, "Item");
		}

		public IItemActionWithAdditionalInfoHandler CreateHandlerForActionWithAdditionalInfo(string actionString)
		{
			return CreateHandler<IItemActionWithAdditionalInfoHandler>(actionString, "Item");
		}

		public IItemRelationshipActionHandler CreateHandlerForRelashionshipAction(string relActionString)
		{
			return CreateHandler<IItemRelationshipActionHandler>(relActionString, "Relationship");
		}

		public IActionHandler CreateHandlerForSoapAction(string soapActionName)
		{
			return CreateHandler<IActionHandler>(soapActionName, "Soap");
		}

		private T CreateHandler<T>(string actionString, string actionType) where T : class
		{
			var key = new ActionKey(actionString, actionType);
			// TryResolveKeyed leaves handler null when no registration matches the key, so callers
			// get null rather than an exception.
			_lifetimeScope.TryResolveKeyed<T>(key, out var handler);
			return handler;
		}
	}
}
