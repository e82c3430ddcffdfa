/*
 * Extension methods that run server methods through an IMethodEvaluator, finding a method by id or
 * by name through the evaluator's CacheMethod and filling in defaults for arguments the caller
 * leaves out. Every overload that omits the permissions mode uses
 * CheckPermissionsMode.CheckOnEachLevel, and the shorter id and name overloads pass
 * EventSpecificData.NullData with null event data. All id and name paths go through the full
 * ExecuteMethodById, which clears outDom before delegating. The name-based variants then report
 * success when outDom holds no non-zero SOAP fault.
 */
namespace Aras.Server.Core
{
	using System.Xml;
	using Aras.IOME;
	using Aras.Server.Core.Abstractions.Internal;

	internal static class EvaluatorExtension
	{
		public static void ExecuteMethod(
						this IMethodEvaluator evaluator,
						CacheMethodInfo meth,
						XmlDocument inDom,
						XmlDocument outDom,
						EventSpecificData eventSpecificData,
						object eventData)
		{
			// Unlike the id-based overloads, this one leaves outDom exactly as the caller passed
			// it.
			evaluator.ExecuteMethod(meth, inDom, outDom, eventSpecificData, eventData, CheckPermissionsMode.CheckOnEachLevel);
		}

		public static void ExecuteMethodById(
						this IMethodEvaluator evaluator,
						string methodId,
						XmlDocument inDom,
						XmlDocument outDom,
						EventSpecificData eventSpecificData,
						object eventData,
						CheckPermissionsMode permissionsMode)
		{
			ICacheMethod cacheMethod = evaluator.CacheMethod;
			// Resetting outDom first keeps earlier content or a previous fault from being read as
			// this call's result, which the fault check in ExecuteMethodByName relies on.
			outDom.LoadXml("<empty />");
			var methodInfo = cacheMethod.GetMethodInfo(methodId);
			evaluator.ExecuteMethod(methodInfo, inDom, outDom, eventSpecificData, eventData, permissionsMode);
		}

		public static void ExecuteMethodById(
						this IMethodEvaluator evaluator,
						string methodId,
						XmlDocument inDom,
						XmlDocument outDom,
						EventSpecificData eventSpecificData,
						object eventData)
		{
			ExecuteMethodById(evaluator, methodId, inDom, outDom, eventSpecificData, eventData, CheckPermissionsMode.CheckOnEachLevel);
		}

		public static void ExecuteMethodById(
						this IMethodEvaluator evaluator,
						string methodId,
						XmlDocument inDom,
						XmlDocument outDom)
		{
			ExecuteMethodById(evaluator, methodId, inDom, outDom, EventSpecificData.NullData, null, CheckPermissionsMode.CheckOnEachLevel);
		}

		public static bool ExecuteMethodByName(
							this IMethodEvaluator evaluator,
							IErrorLookup errorLookup,
							XmlDocument inDom,
							XmlDocument outDom,
							string methodName,
							ref bool mustBeCalled)
		{
			ICacheMethod cacheMethod = evaluator.CacheMethod;
			var methodId = cacheMethod.GetMethodIdByName(methodName);
			if (string.IsNullOrEmpty(methodId))
			{
				// mustBeCalled only decides how a missing method is treated: either a fault is
				// written to outDom and false is returned, or true is returned with outDom
				// untouched.
				if (mustBeCalled)
				{
					var strError = errorLookup.Lookup("ExecuteMethodByName_methodNotFound", methodName);
					Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, strError);
					return false;
				}
				else
				{
					return true;
				}
			}
			ExecuteMethodById(evaluator, methodId, inDom, outDom, EventSpecificData.NullData, null, CheckPermissionsMode.CheckOnEachLevel);
			return !Soap.HasNonZeroFault(outDom);
		}

		public static bool ExecuteMethodByName(
							this IMethodEvaluator evaluator,
							IErrorLookup errorLookup,
							XmlDocument inDom,
							XmlDocument outDom,
							string methodName)
		{
			ICacheMethod cacheMethod = evaluator.CacheMethod;
			var methodId = cacheMethod.GetMethodIdByName(methodName);
			if (string.IsNullOrEmpty(methodId))
			{
				// Unlike the overload above, a missing method here is raised as an exception
				// rather than written into outDom.
				throw ItemNotFoundException.Create(errorLookup, new FailedItemDetails("Method", CriteriaType.Name, methodName));
			}
			ExecuteMethodById(evaluator, methodId, inDom, outDom, EventSpecificData.NullData, null, CheckPermissionsMode.CheckOnEachLevel);
			return !Soap.HasNonZeroFault(outDom);
		}
	}
}
