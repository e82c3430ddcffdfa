/*
 * Turns method types and method code into template choices, and loads template text from the
 * method configuration. GetMethodTemplateName picks the template named on the type's support node,
 * lets the method code override it inline, and splits off a generic type argument.
 * GetMethodTemplate then reads that template's source text and line offset.
 */
using System;
using System.Globalization;
using Aras.IOME;
using Aras.Server.Core.MethodInvocation.MethodConfig;
using Aras.VisualBasic;

namespace Aras.Server.Core.MethodInvocation.MethodTemplates
{
    internal class MethodTemplateProvider : IMethodTemplateProvider
    {
        private readonly IMethodConfigAccessor _methodConfig;

        public MethodTemplateProvider(IMethodConfigAccessor methodConfig)
        {
            _methodConfig = methodConfig;
        }

        public MethodTemplate GetMethodTemplate(TemplateName templateName)
        {
            var templateNode = _methodConfig.GetTemplateNode(templateName.Name);
            if (templateNode == null)
            {
                throw new InvalidOperationException("Method template '" + templateName.Name + "' is not supported");
            }

            var lineOffsetString = templateNode.GetAttribute("line_number_offset");
            // The attribute is parsed with the invariant culture, so "12" gives 12 and an empty
            // attribute gives 0. Non-numeric text throws FormatException.
            var lineNumberOffset = lineOffsetString.Length > 0 ? Convert.ToInt32(lineOffsetString, CultureInfo.InvariantCulture) : 0;

            return new MethodTemplate(templateName, lineNumberOffset, templateNode.InnerText);
        }

        public TemplateName GetMethodTemplateName(CacheMethodInfo methodInfo)
        {
            const string methodTemplateAttributeName = "template";

            if (methodInfo.IsInternalMethod)
            {
                // Internal methods get an empty template name and no generic argument, skipping
                // the support lookup and its exception.
                return new TemplateName(string.Empty, string.Empty);
            }

            string methodType = methodInfo.MethodType;
            string methodCode = methodInfo.MethodCode;
            var supportNode = _methodConfig.GetSupportNode(methodType);

            if (supportNode != null)
            {
                string templateName = supportNode.GetAttribute(methodTemplateAttributeName);

                // =================================================
                // * Parse the method to see if it calls for a special template
                // EXAMPLE:  Method is CompiledCSharp
                //           MethodTemplateName=AddGenericObject<Items.Part>;
                // =================================================
                string keyword = "MethodTemplateName=";
                // For example, "MethodTemplateName=AddGenericObject<Items.Part>;" leaves
                // "AddGenericObject<Items.Part>;…", with its semicolon at index 28, so the
                // override becomes "AddGenericObject<Items.Part>".
                int idx = methodCode.IndexOf(keyword, StringComparison.Ordinal);
                if (idx >= 0)
                {
                    string temp = methodCode.Substring(idx + keyword.Length);
                    idx = temp.IndexOf(";", StringComparison.Ordinal);
                    // The semicolon must sit at index 1 to 104 of the text after the keyword. With
                    // no semicolon, one at index 0 or one further on, the support node's template
                    // stays.
                    if (idx > 0 && idx < 105)
                    {
                        temp = temp.Substring(0, idx);
                        temp = temp.Trim();
                        templateName = temp;
                    }
                }

                int start = templateName.IndexOf("<", StringComparison.Ordinal);
                int end = templateName.IndexOf(">", StringComparison.Ordinal);
                // '<' must not be the first character and must come before '>'. In the example,
                // start 16 and end 27 take "Items.Part", and the name becomes
                // "AddGenericObject<T>". Every occurrence of the argument text in the name is
                // replaced.
                if (start > 0 && end > 0 && end > start)
                {
                    string genericClassName = checked(templateName.Substring(start + 1, (end - start - 1)));
                    templateName = templateName.Replace(genericClassName, "T");
                    return new TemplateName(templateName, genericClassName);
                }

                return new TemplateName(templateName, string.Empty);
            }

            throw new NotSupportedException("Method type not supported: " + methodType);
        }

        public bool MethodTypeSupported(string name)
        {
            return _methodConfig.GetSupportNode(name) != null;
        }
    }
}
