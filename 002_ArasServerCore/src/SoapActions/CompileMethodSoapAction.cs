/*
 * Handles the CompileMethod SOAP action by appending one status element to the response Result
 * node for each Method item in the request. Items without an id, or whose method info cannot be
 * built, get error text. Internal methods are only resolved through the internal methods factory.
 * Other methods whose type parses as compilable go through the template provider and the
 * best-results compiler, and the summary is flattened into OK or ERROR text.
 */
using Aras.Server.Core.MethodInvocation.Compilers;
using Aras.Server.Core.MethodInvocation.MethodTemplates;
using System.Text;
using System.Xml;

namespace Aras.Server.Core.SoapActions
{
	[SoapAction("CompileMethod")]
	internal sealed class CompileMethodSoapAction : IActionHandler
    {
		readonly IBestResultsServerMethodCompiler _bestResultsServerMethodCompiler;
		readonly IInnovatorContext _contextII;
		readonly ISoapActionNameTransformer _soapActionNameTransformer;
		readonly Abstractions.Internal.IInternalMethodsFactory _internalMethodsFactory;
		readonly IMethodTemplateProvider _methodTemplateProvider;

		public CompileMethodSoapAction(
			IBestResultsServerMethodCompiler bestResultsServerMethodCompiler,
			IInnovatorContext contextII,
			ISoapActionNameTransformer soapActionNameTransformer,
			Abstractions.Internal.IInternalMethodsFactory internalMethodsFactory,
			IMethodTemplateProvider methodTemplateProvider
			)
		{
			_bestResultsServerMethodCompiler = bestResultsServerMethodCompiler;
			_contextII = contextII;
			_soapActionNameTransformer = soapActionNameTransformer;
			_internalMethodsFactory = internalMethodsFactory;
			_methodTemplateProvider = methodTemplateProvider;
        }


		public void Apply(XmlDocument inDom, XmlDocument outDom)
		{
			Soap.MakeResponseMessage(outDom, string.Empty, _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
			var methods = inDom.SelectNodes("//Item[@type='Method']");
			//obligatory check that we got input
			if (methods != null && methods.Count == 0)
			{
				// With no Method items, the response is rebuilt with this error and no status
				// elements are added.
				Soap.MakeResponseMessage(outDom, "ERROR: no methods provided.", _contextII.GetDecodedHeader("SOAPACTION"), _soapActionNameTransformer);
				return;
			}

			//loop through methods and compile them
			var results = outDom.SelectSingleNode("//Result");
			foreach (XmlElement method in methods)
			{
				// Each method gets its status element before any checks, so a method that hits the
				// fault branch below is left with an empty status.
				var element = results.AppendChild(outDom.CreateElement("status"));

				string methodId = method.GetAttribute("id");

				if (string.IsNullOrEmpty(methodId))
				{
					element.InnerText = "ERROR: method id was not provided.";
				}
				else
				{
					// A null result is reported as a method that is not fully specified.
					CacheMethodInfo mi = CacheHelper.MethodInfoAsIfFromCache(method);
					if (mi == null)
					{
						element.InnerText = "ERROR: method not fully specified.";
					}
					else if (mi.IsInternalMethod)
					{
						element.InnerText = CompileInternalMethod(methodId, mi);
					}
					else
					{
						string methodType = mi.MethodType;
						// Only whether the type parses matters here; the parsed value is
						// discarded.
						if (CompilableServerMethodTypeParser.TryParse(methodType, out CompilableServerMethodType _))
						{
							element.InnerText = CompileDefaultMethod(methodId, mi);
						}
						else
						{
							// An unknown method type does not stop the loop: later methods are
							// still processed after the fault is set on the response.
							Soap.SetErrorMessage(outDom, FaultCodes.Aras_GeneralServerFault, "Compiler can't be loaded for " + methodType);
						}
					}
				}
			}
		}

		private string CompileInternalMethod(string id, CacheMethodInfo method)
		{
			//ensure internal method can be used
			_ = _internalMethodsFactory.GetMethodByTypeName(method.MethodCode);
			return "OK: " + id + ".";
		}

		private string CompileDefaultMethod(string id, CacheMethodInfo method)
		{
			CompilationSummary result = CompilationSummary.Empty;

			// Types the template provider does not support skip compilation and are reported from
			// the empty summary.
			if (_methodTemplateProvider.MethodTypeSupported(method.MethodType))
			{
				result = _bestResultsServerMethodCompiler.GetBestCompilationResults(method);
			}

			var resultBuilder = new StringBuilder();
			if (result.IsCached)
			{
				resultBuilder.AppendWindowsLine("Cached results.");
			}
			resultBuilder.Append(result.Successful ? "OK: " : "ERROR: ");
			resultBuilder.Append(id);
			resultBuilder.AppendWindowsLine(".");
			// A successful result lists its warnings and a failed one lists its errors. For
			// example, a failed compile of id A1 with one error gives "ERROR: A1." and then that
			// error, each on its own line.
			foreach (string errorOrWarning in result.Successful ? result.Warnings : result.Errors)
			{
				resultBuilder.Append(errorOrWarning);
				resultBuilder.AppendWindowsLine();
			}
			return resultBuilder.ToString();
		}
	}
}
