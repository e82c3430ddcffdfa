/*
 * Marks a class as handling a named action of type "Relationship". It can be applied several times
 * to one class and is not inherited by subclasses.
 */
using System;

namespace Aras.Server.Core
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    sealed class ItemRelationshipActionAttribute : Attribute, INamedActionAttribute
    {
        internal const string ActionTypeName = "Relationship";

        public string ActionName { get; }

        public string ActionType => ActionTypeName;

        public ItemRelationshipActionAttribute(string actionName)
        {
            ActionName = actionName;
        }
    }
}
