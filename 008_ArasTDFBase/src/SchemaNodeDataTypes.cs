/*
 * Bit flags that classify schema elements. Each member after None is a distinct power of two, so
 * one element can carry several kinds at once.
 */
using System;

namespace Aras.TDF.Base
{
	[Flags]
	public enum SchemaNodeDataTypes
	{
		None = 0,

		SystemElement = 1,
		
    InteractiveElement = 2,

    Text = 4,
		
    String = 8,
		
    Block = 16,

    Mixed = 32,

    List = 64,

		ListItem = 128,

		Image = 256,

		Item = 512,

		Table = 1024,

		TableRow = 2048,

		TableCell = 4096,

		ItemProperty = 8192,
  }
}
