/*
 * Defines the database fault for using a Text property as an index. The internal constructor wraps
 * the original error with a fixed message and the general server fault code.
 */
using System;

namespace Aras.Server.Core
{
	public class PropertyTypeInvalidForUseAsIndexException : InnovatorDatabaseException
	{
		internal PropertyTypeInvalidForUseAsIndexException(Exception innerException)
			: base(FaultCodes.Aras_GeneralServerFault, "The property type 'Text' is not valid for use as an index.", innerException)
		{
		}

		public PropertyTypeInvalidForUseAsIndexException(string message)
			: base(message)
		{
		}

		public PropertyTypeInvalidForUseAsIndexException(string message, Exception exception)
			: base(message, exception)
		{
		}

		public PropertyTypeInvalidForUseAsIndexException()
		{
		}
	}
}
