/*
 * Defines the database fault for a violated XPROPERTY required constraint. The internal
 * constructor wraps the original database error with a fixed message under the general server
 * fault code.
 */
using System;

namespace Aras.Server.Core
{
	public class RequiredXPropertyConstraintViolationException : InnovatorDatabaseException
	{
		internal RequiredXPropertyConstraintViolationException(Exception innerException)
			: base(FaultCodes.Aras_GeneralServerFault, "Violation of XPROPERTY REQUIRED CONSTRAINT.", innerException)
		{
		}

		public RequiredXPropertyConstraintViolationException(string message)
			: base(message)
		{
		}

		public RequiredXPropertyConstraintViolationException(string message, Exception exception)
			: base(message, exception)
		{
		}

		public RequiredXPropertyConstraintViolationException()
		{
		}
	}
}
