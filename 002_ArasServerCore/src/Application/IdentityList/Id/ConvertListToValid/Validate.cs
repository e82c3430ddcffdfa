/*
 * Checks that a comma-separated list, once its single quotes are removed, is made of ids exactly
 * 32 characters wide separated by single commas. Otherwise it throws ArgumentException.
 */
using System;
using System.Linq;

namespace Aras.Server.Core.Application.IdentityList.Id.ConvertListToValid
{
	internal class Validate : IQuery<Request, bool>
	{
		/// <summary>
		/// One 32-character id plus its trailing comma, so a list of n ids has a length of 33n - 1.
		/// </summary>
		private const int IdStepWithComma = 33;

		public bool Ask(Request request)
		{
			if (request == null)
			{
				throw new ArgumentNullException(nameof(request));
			}

			if (string.IsNullOrEmpty(request.IdentityList))
			{
				throw new ArgumentException($"Value cannot be null or empty: {nameof(request.IdentityList)}");
			}

			if (HasInvalidIds(request.IdentityList))
			{
				throw new ArgumentException($"Value has invalid ids: {nameof(request.IdentityList)}");
			}

			return true;
		}

		private static bool HasInvalidIds(string identityList)
		{
			string convertedIdentityList = identityList.Replace("'", string.Empty);

			return HasInvalidLength(convertedIdentityList, IdStepWithComma)
				   || HasInvalidCommasLocations(convertedIdentityList, IdStepWithComma);
		}

		private static bool HasInvalidLength(string convertedIdentityList, int idStepWithComma)
		{
			// Adding 1 stands in for the absent final comma. Two ids give a length of 65, and (65
			// + 1) % 33 is 0; a length of 64 gives 65 % 33 = 32 and fails.
			return (convertedIdentityList.Length + 1) % idStepWithComma != 0;
		}

		private static bool HasInvalidCommasLocations(string convertedIdentityList, int idStepWithComma)
		{
			// The XOR flags every index where "is a comma" and "is at index 32, 65, 98…" disagree.
			// A comma inside an id fails, and so does a non-comma at a separator index.
			return convertedIdentityList.Where((x, index) => x == ',' ^ (index + 1) % idStepWithComma == 0).Any();
		}
	}
}
