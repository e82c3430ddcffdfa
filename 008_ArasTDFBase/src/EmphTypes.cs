/*
 * Emphasis targets as bit flags, so Text and Element can combine.
 */
using System;

namespace Aras.TDF.Base
{
	[Flags]
	public enum EmphTypes
	{
    None = 0,
    
    Text = 1,

		Element = 2,
  }
}
