/*
 * Marks a class as handling a named action of type "Soap". Alias and CheckSecurity are optional
 * settings that stay null and false unless set. It can be applied several times and is not
 * inherited.
 */
using System;

namespace Aras.Server.Core
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    sealed class SoapActionAttribute : Attribute, INamedActionAttribute
    {
        internal const string ActionTypeName = "Soap";

        public string ActionName { get; }

        public string ActionType => ActionTypeName;

        public string Alias { get; set; }

        public bool CheckSecurity { get; set; }

        public SoapActionAttribute(string actionName)
        {
            ActionName = actionName;
        }
    }
}
