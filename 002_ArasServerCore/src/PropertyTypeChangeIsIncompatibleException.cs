/*
 * Defines the database fault for a property type change that the existing data cannot take. The
 * internal constructor wraps the database error with a fixed English message under the general
 * server fault code.
 */
using System;

namespace Aras.Server.Core
{
	public class PropertyTypeChangeIsIncompatibleException : InnovatorDatabaseException
	{
		internal PropertyTypeChangeIsIncompatibleException(Exception innerException)
			: base(FaultCodes.Aras_GeneralServerFault, "Property type change is incompatible with the current data type.", innerException)
		{
		}

		public PropertyTypeChangeIsIncompatibleException(string message)
			: base(message)
		{
		}

		public PropertyTypeChangeIsIncompatibleException(string message, Exception exception)
			: base(message, exception)
		{
		}

		public PropertyTypeChangeIsIncompatibleException()
		{
		}
	}
}
