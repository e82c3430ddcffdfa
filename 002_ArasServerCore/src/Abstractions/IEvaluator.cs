/*
 * Compiles a method by id into a Type and returns method configuration XML.
 */
using System;
using System.Xml;

namespace Aras.Server.Core.Abstractions
{
    public interface IEvaluator
    {
        Type DoCompile(String methodId);

        XmlDocument GetMethodConfig();
    }
}
