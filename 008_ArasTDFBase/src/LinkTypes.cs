/*
 * Link kinds marked as flags: none, external document, internal element and URL.
 */
using System;

namespace Aras.TDF.Base
{
	[Flags]
	public enum LinkTypes
	{
    None = 0,
    
    ExternalDocument = 1,

		InternalElement = 2,

		Url = 3,
  }
}
