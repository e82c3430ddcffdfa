/*
 * Resolves a cached method to a template name, then that name to a template, and reports whether a
 * method type is supported.
 */
using Aras.IOME;
using System.Diagnostics.CodeAnalysis;

namespace Aras.Server.Core.MethodInvocation.MethodTemplates
{
    internal interface IMethodTemplateProvider
    {
        TemplateName GetMethodTemplateName(CacheMethodInfo methodInfo);

        MethodTemplate GetMethodTemplate(TemplateName templateName);

        bool MethodTypeSupported(string name);
    }
}
