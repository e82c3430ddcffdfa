/*
 * Reads named variables with a fallback default, one overload also returning a DateTime through
 * out, and sets or adds variables.
 */
using System;

namespace Aras.Server.Core.Abstractions.Internal
{
    internal interface IInnovatorVariables
    {
        string GetVariableValue(string name, string defaultValue);
        string GetVariableValue(string name, string id, string defaultValue, out DateTime actual);
        void SetVariable(string id, string name, string value, bool add);
    }
}
