/*
 * Declares variable access. Both reads take a defaultValue, and one also returns a DateTime
 * through an out parameter. SetVariable takes an add flag.
 */
using System;

namespace Aras.Server.Core
{
    internal interface IInnovatorVariables
    {
        string GetVariableValue(string name, string defaultValue);
        string GetVariableValue(string name, string id, string defaultValue, out DateTime actual);
        void SetVariable(string id, string name, string value, bool add);
    }
}
