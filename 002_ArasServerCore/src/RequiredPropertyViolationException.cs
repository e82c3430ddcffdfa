/*
 * Defines the database fault for writing NULL into a required column. The internal constructor
 * wraps the database error with a fixed message under the general server fault code.
 */
using System;

namespace Aras.Server.Core
{
	public class RequiredPropertyViolationException : InnovatorDatabaseException
	{
		internal RequiredPropertyViolationException(Exception innerException)
			: base(FaultCodes.Aras_GeneralServerFault, "Cannot insert the value NULL into column.", innerException)
		{
		}

		public RequiredPropertyViolationException(string message)
			: base(message)
		{
		}

		public RequiredPropertyViolationException(string message, Exception exception)
			: base(message, exception)
		{
		}

		public RequiredPropertyViolationException()
		{
		}
	}
}
