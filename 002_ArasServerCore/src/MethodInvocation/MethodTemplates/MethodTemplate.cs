using Aras.IOME;

namespace Aras.Server.Core.MethodInvocation.MethodTemplates
{
    /// <summary>
    /// A source template from the method configuration, with the number of its lines that come
    /// before the method code.
    /// </summary>
    internal class MethodTemplate
    {
        internal MethodTemplate(TemplateName templateName, int methodOffset, string sourceCode)
        {
            TemplateName = templateName;
            MethodOffset = methodOffset;
            SourceCode = sourceCode;
        }

        internal TemplateName TemplateName { get; }

        internal int MethodOffset { get; }

        internal string SourceCode { get; }
    }
}
