/*
 * Maps an Innovator data type to the .NET type that represents it.
 */
using System;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal class NetTypeConverter
	{
		/// <summary>
		/// isRequired matters only for integer, float, decimal and date, which become nullable when
		/// false; boolean stays bool, string, item and list map to string, and any other value
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		internal static Type GetNetType(InnovatorDataType innovatorDataType, bool isRequired = true)
		{
			switch (innovatorDataType)
			{
				case InnovatorDataType.string_:
				case InnovatorDataType.item_:
				case InnovatorDataType.list_:
					return typeof(string);
				case InnovatorDataType.integer_:
					return isRequired ? typeof(int) : typeof(int?);
				case InnovatorDataType.float_:
					return isRequired ? typeof(double) : typeof(double?);
				case InnovatorDataType.decimal_:
					return isRequired ? typeof(decimal) : typeof(decimal?);
				case InnovatorDataType.boolean_:
					return typeof(bool);
				case InnovatorDataType.date_:
					return isRequired ? typeof(DateTime) : typeof(DateTime?);
				default:
					throw new ArgumentOutOfRangeException(nameof(innovatorDataType));
			}
		}
	}
}
