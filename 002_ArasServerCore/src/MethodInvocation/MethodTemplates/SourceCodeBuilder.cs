/*
 * Completes a ServerMethodAssemblyInfo for compilation. It fills in reference paths, rewrites the
 * method code, resolves the template through the template provider, and records the method
 * configuration together with its SHA-256 hash. It then substitutes the naming fields already set
 * on the info into the template text.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Aras.Cryptography;
using Aras.IOME;
using Aras.Server.Core.MethodInvocation.MethodConfig;

namespace Aras.Server.Core.MethodInvocation.MethodTemplates
{
    internal class SourceCodeBuilder : ISourceCodeBuilder
    {
        private readonly IMethodConfigReader _configReader;
        private readonly IMethodConfigAccessor _methodConfigAccessor;
        private readonly IMethodTemplateProvider _methodTemplateProvider;
        
        public SourceCodeBuilder(IMethodConfigAccessor methodConfigAccessor, IMethodTemplateProvider methodTemplateProvider, IMethodConfigReader configReader)
        {
            _configReader = configReader;
            _methodConfigAccessor = methodConfigAccessor;
            _methodTemplateProvider = methodTemplateProvider;
        }

        /// <summary>
        /// Finalizes <see cref="ServerMethodAssemblyInfo"/> object by filling up all missing fields together with a source code that is used in a CSharp-compilation
        /// </summary>
        public void BuildSourceCode(ServerMethodAssemblyInfo assemblyInfo, CacheMethodInfo method)
        {
            assemblyInfo.ReferencesPaths = GetReferences(_methodConfigAccessor.GetReferences());
            // The code is rewritten before substitution, so the compiled source holds the modified
            // text rather than the stored method code.
            assemblyInfo.MethodCode = MethodWorkaroundModifications.GetModifiedCode(assemblyInfo.MethodId, assemblyInfo.MethodCode);

            TemplateName templateName = _methodTemplateProvider.GetMethodTemplateName(method);

            assemblyInfo.MethodTemplateName = templateName.Name;

            assemblyInfo.MethodConfig = _configReader.GetMethodConfig();
            // The hash covers the UTF-8 bytes of the whole configuration's OuterXml, so any change
            // to the configuration text, not only to this template, gives a different value.
            assemblyInfo.MethodConfigHashSum = CalculateHashSum(assemblyInfo.MethodConfig.OuterXml);

            //template should have been resolved by this moment
            MethodTemplate methodTemplate = _methodTemplateProvider.GetMethodTemplate(templateName);
            assemblyInfo.MethodOffset = methodTemplate.MethodOffset;

            //fill in template
            string sourceCode = methodTemplate.SourceCode;
            
            // Method code is inserted first, so any later placeholder text such as $(clsname)
            // inside the user's code is replaced as well.
            sourceCode = sourceCode.Replace("$(MethodCode)", assemblyInfo.MethodCode);
            sourceCode = sourceCode.Replace("$(pkgname)", assemblyInfo.NamespaceName);
            sourceCode = sourceCode.Replace("$(clsname)", assemblyInfo.ClassName);
            sourceCode = sourceCode.Replace("$(interfacename)", assemblyInfo.InterfaceName);
            // This is empty when the template is not generic, so $(genericclassname) is then
            // removed.
            sourceCode = sourceCode.Replace("$(genericclassname)", templateName.GenericClassName);
            sourceCode = sourceCode.Replace("$(fncname)", assemblyInfo.MethodName);
            assemblyInfo.SourceCode = sourceCode.Replace("$(EventDataClass)", assemblyInfo.EventDataClassName);
        }

        private static string CalculateHashSum(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            return new Sha256HashAlgorithm().ComputeHashString(bytes);
        }

        private static IReadOnlyCollection<string> GetReferences(XmlNodeList referencesNodes)
        {
            // Paths are taken from each reference node's inner text in node order, with no
            // deduplication.
            var result = new List<string>(referencesNodes.Count);
            foreach (XmlNode node in referencesNodes)
            {
                result.Add(node.InnerText);
            }

            return result;
        }
    }
}
