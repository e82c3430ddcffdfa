/*
 * Builds a text report of an exception's message, source and stack trace, headed with the given
 * method name and type. When there is an inner exception, the same block follows for that direct
 * inner exception only. All formatting uses the invariant culture.
 */
using System;
using System.Runtime.CompilerServices;

#nullable enable

namespace Aras.Server.Core.Utils
{
    internal static class IomeExceptionFormatter
    {
        internal static string Format(Exception exception, string methodName, string methodType)
        {
            string inner = exception.InnerException is null
                ? string.Empty
                : FormattableString.Invariant($"\r\n\r\n\r\nInner {FormatExceptionPart(exception.InnerException, methodName, methodType)}");

            var outer = FormatExceptionPart(exception, methodName, methodType);

            return FormattableString.Invariant($"{outer}{inner}");
        }

        private static string FormatExceptionPart(Exception exception, string methodName, string methodType)
        {
            return FormattableString.Invariant($"Exception in server-side method {methodName} (Type is {methodType}) :\r\n{exception.Message}\r\n\r\nSource :\r\n\r\n{exception.Source}\r\n\r\nStack Trace :\r\n\r\n{exception.StackTrace}");
        }
    }
}
