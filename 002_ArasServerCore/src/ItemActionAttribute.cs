/*
 * Marks a class as handling a named action of type "Item". The attribute can be applied several
 * times to one class and is not inherited by subclasses.
 */
using System;

namespace Aras.Server.Core
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    sealed class ItemActionAttribute : Attribute, INamedActionAttribute
    {
        internal const string ActionTypeName = "Item";

        public string ActionName { get; }

        public string ActionType => ActionTypeName;

        public ItemActionAttribute(string actionName)
        {
            ActionName = actionName;
        }
    }
}
