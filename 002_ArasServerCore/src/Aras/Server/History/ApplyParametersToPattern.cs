using System;
using System.Collections.Generic;

using Aras.Mediator;

namespace Aras.Server.History
{
    /// <param name="ActionCommentParams">Dictionary where the Key is token and the value is token value</param>
    /// <param name="Pattern">Pattern string that should contains tokens as {Key}</param>
    internal sealed record ApplyParametersToPattern(
            Dictionary<string, string> ActionCommentParams,
            string Pattern)
        : IAction<string>;

    internal sealed class ApplyParametersToPatternHandler : IActionHandler<ApplyParametersToPattern, string>
    {
        public string Invoke(ApplyParametersToPattern action)
        {
            var dictionary = action.ActionCommentParams;
            var pattern = action.Pattern;
            // A null pattern produces an empty string rather than throwing.
            pattern ??= string.Empty;

            foreach (var (key, value) in dictionary)
            {
                // A null value removes its token. Tokens with no key are left as written. Example:
                // "View {name}" with name=Spec gives "View Spec".
                pattern = pattern.Replace($"{{{key}}}", value ?? string.Empty);
            }

            return pattern;
        }
    }

}
