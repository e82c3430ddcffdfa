/*
 * Exposes the public IApplyItem contract by forwarding each call to internal services for applying
 * items, running SQL, evaluating methods and looking up errors, all supplied through the internal
 * constructor. No member keeps state between calls. The XML documents are passed on by value, so
 * callers observe only changes made inside them.
 */
using Aras.Server.Core.Abstractions;
using Aras.Server.Core.Abstractions.Internal;
using System;
using System.Xml;
using IErrorLookup = Aras.Server.Core.Abstractions.Internal.IErrorLookup;

namespace Aras.Server.Core
{
	public class ApplyItemProxy : CCProxy, Aras.Server.Core.Abstractions.IApplyItem
	{
		private readonly Aras.Server.Core.Abstractions.Internal.IApplyItem _applyItem;
		private readonly IApplySql _applySql;
		private readonly IDatabase _database;
		private readonly IMethodEvaluator _methodEvaluator;
		private readonly IErrorLookup _errorLookup;

		internal ApplyItemProxy(Aras.Server.Core.Abstractions.Internal.IApplyItem applyItem, IApplySql applySql, IDatabase database, IMethodEvaluator methodEvaluator, IErrorLookup errorLookup)
		{
			_applyItem = applyItem;
			_applySql = applySql;
			_database = database;
			_methodEvaluator = methodEvaluator;
			_errorLookup = errorLookup;
		}

		/// <summary>
		/// The attribute is marked as an error, so any code that references this property fails to
		/// compile.
		/// </summary>
		[Obsolete("Obsolete since 11.0 SP3. Do not use in core. Use database.InnDatabase instead.", true)]
		public InnovatorDatabase InnDatabase => _database.InnDatabase;

		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
		public void ApplyItem(ref XmlDocument inDom, ref XmlDocument outDom)
		{
			_applyItem.ApplyItem(inDom, outDom);
		}

		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.", true)]
		public void ApplyMethod(ref XmlDocument inDom, ref XmlDocument outDom)
		{
			// Besides the compile-time error from the attribute, a call that reaches this method
			// through reflection still fails here.
			throw new NotSupportedException();
		}

		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
		public bool ExecuteMethodByName
			(ref XmlDocument inDom, ref XmlDocument outDom, ref string methodName, ref bool mustBeCalled)
		{
			// Only mustBeCalled is passed on by reference, so it is the one argument whose new
			// value can flow back to the caller.
			return _methodEvaluator.ExecuteMethodByName(_errorLookup, inDom, outDom, methodName, ref mustBeCalled);
		}

		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
        public bool ExecuteMethodByName(ref XmlDocument inDom, ref  XmlDocument outDom, ref  string methodName)
		{
			return _methodEvaluator.ExecuteMethodByName(_errorLookup, inDom, outDom, methodName);
		}

		[Obsolete("Obsolete since 9.3 SP6. Do not use in core.")]
		public void ApplySQL(ref XmlDocument inDom, ref XmlDocument passedOutDom)
		{
			_applySql.Apply(inDom, passedOutDom);
		}
	}
}
