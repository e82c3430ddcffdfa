/*
 * Copies the added and removed counts from a derived-relationships result into a conversion task's
 * XML user data.
 */
using System;
using Aras.ConversionFramework.Models;
using Aras.IOM;

namespace Aras.Server.Core.InternalMethods.AccessControl.DerivedRelationships
{
	internal static class ConversionTaskUserDataUpdater
	{
		internal static void UpdateConversionTaskUserData(Item resultItem, ConversionTask conversionTask)
		{
			var derivedRelationshipsResultString = resultItem.getResult();
			if (string.IsNullOrEmpty(derivedRelationshipsResultString) ||
				!derivedRelationshipsResultString.Contains("added_count:",StringComparison.InvariantCultureIgnoreCase))
			{
				return;
			}

			// A result of added_count:3;removed_count:1 has both labels stripped, leaving 3;1, so
			// counts holds 3 and 1.
			var counts = derivedRelationshipsResultString
				.Replace("added_count:",string.Empty, StringComparison.InvariantCultureIgnoreCase)
				.Replace("removed_count:",string.Empty, StringComparison.InvariantCultureIgnoreCase)
				.Split(";");

			var result = $"<added_count>{counts[0]}</added_count>{Environment.NewLine}\t\t" +
			             $"<removed_count>{counts[1]}</removed_count>";

			// The counts are inserted as elements before every closing Item tag in the user data.
			conversionTask.UserData = conversionTask.UserData.Replace("</Item>",
				"\t" + result + Environment.NewLine + "\t</Item>");
		}
	}
}
