using System;

namespace Aras.Server.Core.AccessControl.Mandatory
{
	internal class NetTypeConverter
	{
		/// <summary>
		/// Item and List values travel as strings. Boolean ignores isRequired and is never
		/// nullable.
		/// </summary>
		internal static Type GetNetType(InnovatorDataType innovatorDataType, bool isRequired = true)
		{
			switch (innovatorDataType)
			{
				case InnovatorDataType.dtString:
				case InnovatorDataType.dtItem:
				case InnovatorDataType.dtList:
					return typeof(string);
				case InnovatorDataType.dtInteger:
					return isRequired ? typeof(int) : typeof(int?);
				case InnovatorDataType.dtFloat:
					return isRequired ? typeof(double) : typeof(double?);
				case InnovatorDataType.dtDecimal:
					return isRequired ? typeof(decimal) : typeof(decimal?);
				case InnovatorDataType.dtBoolean:
					return typeof(bool);
				case InnovatorDataType.dtDate:
					return isRequired ? typeof(DateTime) : typeof(DateTime?);
				// Any data type not listed here, including ones added to the enum later, throws
				// rather than falling back to a default type.
				default:
					throw new ArgumentOutOfRangeException(nameof(innovatorDataType));
			}
		}
	}
}
