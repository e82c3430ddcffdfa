/*
 * Turns an identity list into a fixed id by hashing its UTF-8 bytes with CityHash128 and writing
 * the 16-byte digest as 32 uppercase hex characters. The hash object is created once per Query and
 * reused for every call.
 */
using System;
using Aras.Cryptography;

namespace Aras.Server.Core.Application.IdentityList.Id.Generate
{
	internal class Query : IQuery<Request, Response>
	{
		private readonly IHashAlgorithm _algorithm;
		private readonly Validate _validate;

		public Query(Validate validate)
		{
			_validate = validate ?? throw new ArgumentNullException(nameof(validate));

			IHashAlgorithmProvider hashAlgorithmProvider = new HashAlgorithmProvider();
			_algorithm = hashAlgorithmProvider.CreateCityHash128Algorithm();
		}

		public virtual Response Ask(Request request)
		{
			_validate.Ask(request);

			return new Response(GenerateId(request.IdentityList));
		}

		private string GenerateId(string identityList)
		{
			byte[] identityBytes = System.Text.Encoding.UTF8.GetBytes(identityList);

			// BitConverter.ToString gives pairs such as 0A-1B-…, and removing the dashes leaves
			// plain hex. The same text always gives the same id.
			return BitConverter.ToString(_algorithm.ComputeHash(identityBytes)).Replace("-", string.Empty);
		}
	}
}
