/*
 * Database exception whose internal constructor wraps a caught exception under the general server
 * fault code, reusing its message. It passes null, not the caught exception, as the third base
 * argument.
 */
using Aras.Server.Core.Abstractions.Internal;
using System;

namespace Aras.Server.Core
{
    public class AllowedSqlException : InnovatorDatabaseException
    {
        internal AllowedSqlException(Exception innerException) : base(FaultCodes.Aras_GeneralServerFault, innerException.Message, null)
        {
        }

        public AllowedSqlException(string message) : base(message)
        {
        }

        public AllowedSqlException(string message, Exception exception) : base(message, exception)
        {
        }

        public AllowedSqlException()
        {
        }
    }
}
