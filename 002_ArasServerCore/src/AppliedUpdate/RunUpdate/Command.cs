/*
 * Runs an update's method source as a one-off method. VB requests are rejected. The method info
 * gets a new id, the super-user identity and the current time in the session time zone, and
 * warnings are made to fail the run. The input document holds the update name, a copy of the
 * request's Data node and an optional Iteration element. It is evaluated either inside the
 * database's privileged-user scope or directly, and the output document is returned.
 */
using System;
using System.Xml;
using Aras.I18NUtils;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;

namespace Aras.Server.Core.AppliedUpdate.RunUpdate
{
	internal class Command : ICommand<Request, XmlDocument>
	{
		private readonly IGuidModule _guid;

		private readonly IMethodEvaluator _methodEvaluator;

		private readonly ISessionI18nProvider _sessionI18NProvider;

		private readonly ITransactionManager _transactionManager;

		public Command(IGuidModule guid, IMethodEvaluator methodEvaluator, ISessionI18nProvider sessionI18NProvider, ITransactionManager transactionManager)
		{
			_guid = guid;
			_methodEvaluator = methodEvaluator;
			_sessionI18NProvider = sessionI18NProvider;
			_transactionManager = transactionManager;
		}

		public XmlDocument Execute(Request request)
		{
			// The comparison ignores case, so "vb" also throws before anything is built.
			if (string.Equals(request.Type, "VB", StringComparison.OrdinalIgnoreCase))
			{
				throw new NotImplementedException("Update syntax not support in Innovator 7.2 and above");
			}

			string now = DateTimeConverter.ToLocalString(_sessionI18NProvider.GetSessionI18nContext().GetTimeZone(), DateTime.UtcNow);

			// Call update method
			CacheMethodInfo meth = new CacheMethodInfo(_guid.NewId(), request.Name, now, request.Type, request.Body, SysIdentities.SuperUser, null);
			meth.TreatWarningsAsErrors = true;

			XmlDocument inDom = BaseXml.CreateNewXMLDocument("<Item><name/></Item>");
			XmlDocument outDom = BaseXml.CreateNewXMLDocument();

			inDom.SelectSingleNode("/Item/name").InnerText = request.Name;
			// ImportNode is needed because Data belongs to another document, and appending a
			// foreign node directly would throw.
			inDom.DocumentElement.AppendChild(inDom.ImportNode(request.Data, true));
			// A null or empty iteration adds no Iteration element.
			if (!string.IsNullOrEmpty(request.Iteration))
			{
				XmlElement newChild = inDom.CreateElement("Iteration");
				newChild.InnerText = request.Iteration;
				inDom.DocumentElement.AppendChild(inDom.ImportNode(newChild, true));
			}

			if (request.ExecuteAsPrivileged)
			{
				_transactionManager.InnovatorDatabase.ExecuteAsPrivilegedUser(()
					=> _methodEvaluator.ExecuteMethod(meth, inDom, outDom, EventSpecificData.NullData, null));
			}
			else
			{
				_methodEvaluator.ExecuteMethod(meth, inDom, outDom, EventSpecificData.NullData, null);
			}

			return outDom;
		}
	}
}
