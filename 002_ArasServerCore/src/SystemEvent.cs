/*
 * Runs the handler methods registered for one system event type and writes log records for it. The
 * constructor chooses how faults are handled by event type. AccessDenied passes a faulted result
 * on as the next handler's input, InTransactionOnError isolates each handler in its own
 * transaction and logs failures, and every other type throws on the first fault. The handler list
 * and the log descriptor are loaded on first use and then kept for the life of the instance.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Xml;
using Aras.Server.Core.Abstractions.Internal;
using Aras.Server.Core.DBClasses.Interfaces;

namespace Aras.Server.Core
{
	internal class SystemEvent : ISystemEvent
	{
		private readonly ISystemEventLog _pSystemEventLog;
		private readonly int _pSystemEventLogLevel;
		private readonly IFireSystemEventStrategy _pFireSystemEventStrategy;
		private SystemEventLogDescriptor _pSystemEventLogDescriptor;
		private SystemEventHandlerCollection _pSystemEventHandlerCollection;
		private readonly ICacheItemType _cacheItemType;
		private readonly ICacheMethod _cacheMethod;
		private readonly ICacheSystemEvent _cacheSystemEvent;
		private readonly IDatabase _db;

		internal SystemEvent(
			IInnovatorContext context,
			IDatabase db,
			ICacheInnovatorVariables cacheInnovatorVariables,
			ICacheItemType cacheItemType,
			ICacheMethod cacheMethod,
			ICacheSystemEvent cacheSystemEvent,
			IErrorLookup errorLookup,
			IMethodEvaluator methodEvaluator,
			IIdentityModule identity,
			IGuidModule guid,
			EventSpecificData eventType,
			ITransactionManager transactionManager,
			ILogger<SystemEvent> logger)
		{
			EventType = eventType;
			_cacheItemType = cacheItemType;
			_cacheMethod = cacheMethod;
			_cacheSystemEvent = cacheSystemEvent;
			_db = db;

			// A missing or non-integer SystemEventLogLevel variable leaves the threshold at
			// int.MinValue, so every descriptor passes the level check.
			var logLevelVar = cacheInnovatorVariables.GetVarInfo("SystemEventLogLevel", null);
			if (!(logLevelVar != null && int.TryParse(logLevelVar.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _pSystemEventLogLevel)))
			{
				_pSystemEventLogLevel = int.MinValue;
			}

			switch (eventType)
			{
				case EventSpecificData.AccessDenied:
					_pFireSystemEventStrategy = new OutDomFaultToInDom(methodEvaluator);
					break;
				case EventSpecificData.InTransactionOnError:
					_pFireSystemEventStrategy = new OutDomFaultToLog(methodEvaluator, transactionManager, logger);
					break;
				default:
					_pFireSystemEventStrategy = new ThrowOnFaultInOutDom(methodEvaluator);
					break;
			}

			_pSystemEventLog = new SystemEventLog(context, context.Session, errorLookup, cacheItemType, identity, guid, transactionManager);
		}

		public EventSpecificData EventType { get; }

		/// <summary>
		/// Writes a record only when a descriptor exists and its LogLevel is at least the
		/// configured threshold; with a threshold of 2, a descriptor at level 1 is skipped.
		/// </summary>
		public void CreateSystemLogRecord(string methodName, string loginName, string comment)
		{
			if (SystemEventLogDescriptor == null)
			{
				return;
			}

			if (SystemEventLogDescriptor.LogLevel < _pSystemEventLogLevel)
			{
				return;
			}

			_pSystemEventLog.CreateSystemLogRecord(SystemEventLogDescriptor, EventType, methodName, loginName, comment);
		}

		/// <summary>
		/// Created on first access; a null result is not cached, so Create runs again on the next
		/// access.
		/// </summary>
		private SystemEventLogDescriptor SystemEventLogDescriptor
		{
			get { return _pSystemEventLogDescriptor ?? (_pSystemEventLogDescriptor = Aras.Server.Core.SystemEventLogDescriptor.Create(_cacheItemType, _db, this)); }
		}

		/// <summary>
		/// Built on first use and reused for every later Fire call on this instance.
		/// </summary>
		private SystemEventHandlerCollection SystemEventHandlerList
		{
			get { return _pSystemEventHandlerCollection ?? (_pSystemEventHandlerCollection = new SystemEventHandlerCollection(_cacheItemType, _cacheMethod, _cacheSystemEvent, this)); }
		}

		public XmlDocument Fire(XmlDocument inDom, object eventData)
		{
			return _pFireSystemEventStrategy.Fire(this, inDom, eventData);
		}

		private interface IFireSystemEventStrategy
		{
			XmlDocument Fire(SystemEvent systemEvent, XmlDocument inDom, object eventData);
		}

		private class ThrowOnFaultInOutDom : IFireSystemEventStrategy
		{
			private readonly IMethodEvaluator _methodEvaluator;

			internal ThrowOnFaultInOutDom(IMethodEvaluator methodEvaluator)
			{
				_methodEvaluator = methodEvaluator;
			}

			/// <summary>
			/// Handlers share the same input and output documents in order. After each one, a fault
			/// throws immediately; otherwise both documents are reset to &lt;empty/&gt;. Later
			/// handlers therefore get an empty input, the caller's inDom is overwritten, and the
			/// result is &lt;empty/&gt; whenever any handler ran.
			/// </summary>
			public XmlDocument Fire(SystemEvent systemEvent, XmlDocument inDom, object eventData)
			{
				XmlDocument outDom = BaseXml.CreateNewXMLDocument("<empty/>");
				if (inDom == null)
				{
					inDom = BaseXml.CreateNewXMLDocument("<empty/>");
				}

				foreach (CacheMethodInfo cmi in systemEvent.SystemEventHandlerList)
				{
					_methodEvaluator.ExecuteMethod(cmi, inDom, outDom, systemEvent.EventType, eventData, Aras.IOME.CheckPermissionsMode.NoCheck);
					if (Soap.HasAnyFault(outDom))
					{
						throw new InnovatorServerException(outDom);
					}

					outDom.LoadXml("<empty/>");
					inDom.LoadXml("<empty/>");
				}

				return outDom;
			}
		}

		private class OutDomFaultToInDom : IFireSystemEventStrategy
		{
			private readonly IMethodEvaluator _methodEvaluator;

			internal OutDomFaultToInDom(IMethodEvaluator methodEvaluator)
			{
				_methodEvaluator = methodEvaluator;
			}

			/// <summary>
			/// Nothing is reset between handlers. When the previous handler left a fault, a copy of
			/// it becomes the next handler's input and the output is cleared. A fault from the last
			/// handler is returned to the caller, and a null inDom is passed through as is.
			/// </summary>
			public XmlDocument Fire(SystemEvent systemEvent, XmlDocument inDom, object eventData)
			{
				XmlDocument outDom = BaseXml.CreateNewXMLDocument("<empty/>");
				foreach (CacheMethodInfo cmi in systemEvent.SystemEventHandlerList)
				{
					if (Soap.HasAnyFault(outDom))
					{
						inDom = (XmlDocument)outDom.Clone();
						outDom.LoadXml("<empty/>");
					}

					_methodEvaluator.ExecuteMethod(cmi, inDom, outDom, systemEvent.EventType, eventData, Aras.IOME.CheckPermissionsMode.NoCheck);
				}

				return outDom;
			}
		}

		private class OutDomFaultToLog : IFireSystemEventStrategy
		{
			private readonly IMethodEvaluator _methodEvaluator;
			private readonly ITransactionManager _transactionManager;
			private readonly Microsoft.Extensions.Logging.ILogger _logger;

			internal OutDomFaultToLog(IMethodEvaluator methodEvaluator, ITransactionManager transactionManager, Microsoft.Extensions.Logging.ILogger logger)
			{
				_methodEvaluator = methodEvaluator;
				_transactionManager = transactionManager;
				_logger = logger;
			}

			/// <summary>
			/// Each handler runs in its own transaction; a fault is turned into an exception so it
			/// rolls back like any other error. The failure is logged with the event type and
			/// method name, and the loop goes on with the next handler. The returned document is
			/// &lt;empty/&gt; once any handler has run.
			/// </summary>
			public XmlDocument Fire(SystemEvent systemEvent, XmlDocument inDom, object eventData)
			{
				var outDom = BaseXml.CreateNewXMLDocument("<empty/>");
				if (inDom == null)
				{
					inDom = BaseXml.CreateNewXMLDocument("<empty/>");
				}

				foreach (CacheMethodInfo cmi in systemEvent.SystemEventHandlerList)
				{
					try
					{
						_transactionManager.BeginTransaction();
						_methodEvaluator.ExecuteMethod(cmi, inDom, outDom, systemEvent.EventType, eventData, Aras.IOME.CheckPermissionsMode.NoCheck);
						if (Soap.HasAnyFault(outDom))
						{
							throw new InnovatorServerException(outDom);
						}

						outDom.LoadXml("<empty/>");
						inDom.LoadXml("<empty/>");

						_transactionManager.CommitTransactions();
					}
					catch (Exception e)
					{
						_transactionManager.RollbackTransactions();
						_logger.LogError(exception: e, message: "{0} system event handler '{1}' failed with error: '{2}'", systemEvent.EventType, cmi.Name, e.Message);
						// Reset on failure as well, so a failed handler's documents do not reach
						// the next one.
						outDom.LoadXml("<empty/>");
						inDom.LoadXml("<empty/>");
					}
				}

				return outDom;
			}
		}
	}
}
