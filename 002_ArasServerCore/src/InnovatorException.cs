using System;

namespace Aras.Server.Core
{

	/// <summary>
	/// An exception from the Innovator system.
	/// </summary>
	[Serializable, Obsolete("Obsolete since 11 or earlier. Use InnovatorServerException instead.", true)]
	public class InnovatorException:Exception
	{
		/// <summary>
		/// A User friendly message for the exception.
		/// This message is resolved against the error lookup table.
		/// </summary>
		public string faultstring = null;
		/// <summary>
		/// A code describing the source of the error.  This is important so
		/// AML knows which exceptions it should trap and which it should just pass on.
		/// </summary>
		public string faultcode = null;
		/// <summary>
		/// A descriptive name for the Innovator service
		/// </summary>
		public string faultactor = null;
		/// <summary>
		/// A detailed message containing more information about this particular exception.  This
		/// should be used to store additional, internal use only error messages and references.
		/// </summary>
		public string detail = null;
		/// <summary>
		/// XML serialized version of the detail
		/// </summary>
		public string serverMessageXml = null;

		/// <summary>
		/// Constructor
		/// </summary>
		public InnovatorException():base()
		{
		}
	}
}
