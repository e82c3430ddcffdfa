using System.Collections.Generic;
using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Names and source of the assembly built for one server method. ServerMethodInfoProvider
    /// fills the names; SourceCodeBuilder fills the template, references and source code.
    /// </summary>
    internal class ServerMethodAssemblyInfo
    {
        public string AssemblyName { get; set; }

        public string NamespaceName { get; set; }

        public string ClassName { get; set; }

        public string TypeName { get; set; }

        public string MethodId { get; set; }

        public string MethodName { get; set; }

        public CompilableServerMethodType MethodType { get; set; }

        public string InterfaceName { get; set; }

        public string EventDataClassName { get; set; }

        public bool HasEventSpecificData { get; set; }

        public string MethodCode { get; set; }

        public string MethodTemplateName { get; set; }

        public string MethodConfigHashSum { get; set; }

        public XmlNode MethodConfig { get; set; }

        public IReadOnlyCollection<string> ReferencesPaths { get; set; }

        /// <summary>
        /// Lines of the template above the method code, so error lines can be told in the
        /// method's own numbering.
        /// </summary>
        public int MethodOffset { get; set; }

        public string SourceCode { get; set; }
    }
}
