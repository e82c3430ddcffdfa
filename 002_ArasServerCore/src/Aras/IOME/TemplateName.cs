/*
 * Holds a fixed pair of strings, a name and a generic class name, which the constructor sets once
 * and readonly public fields expose.
 */
using System.Security.Cryptography;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Aras.IOME
{
    internal class TemplateName
    {
        public readonly string Name;
        public readonly string GenericClassName;

        public TemplateName(string name, string genericClassName)
        {
            Name = name;
            GenericClassName = genericClassName;
        }
    }
}
