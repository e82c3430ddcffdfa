using System;
using System.Globalization;
using System.Text;
using Aras.Cryptography;

namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Implementation of <see cref="IDatabaseInfoProvider"/>.
	/// </summary>
	internal class DatabaseInfoProvider : IDatabaseInfoProvider
	{
		private readonly IDatabase _database;
		private readonly Abstractions.Internal.IServerEnvironment _serverEnvironment;

		/// <summary>
		/// Initializes a new instance of the <see cref="DatabaseInfoProvider"/> class.
		/// </summary>
		/// <param name="database">Database (default connection or instance).</param>
		/// <param name="serverEnvironment">Instance of server environment.</param>
		public DatabaseInfoProvider(IDatabase database, Abstractions.Internal.IServerEnvironment serverEnvironment)
		{
			_database = database;
			_serverEnvironment = serverEnvironment;
		}

		public DatabaseInfo GetDatabaseInfo()
		{
			var dbConfigs = _serverEnvironment.ServerConfig.GetDbConnectionConfigs();
			// Config ids are matched ignoring case; FindIndex gives -1 when none matches, and the
			// next line then throws.
			var databaseIndex = Array.FindIndex(dbConfigs, (dbConfig) => string.Equals(dbConfig.Id, _database.Id, StringComparison.OrdinalIgnoreCase));
			var databaseId = dbConfigs[databaseIndex].Id;
			IHashAlgorithmProvider hashAlgorithmProvider = new HashAlgorithmProvider();
			// The 32-bit xxHash of the UTF-8 id is read as an Int32 in machine byte order, then
			// written as 8 lowercase hex digits; e.g. -1 gives "ffffffff".
			var hashValue = BitConverter.ToInt32(
				hashAlgorithmProvider.CreateXxHash32Algorithm().ComputeHash(Encoding.UTF8.GetBytes(databaseId)), 0);
			var databaseIdHash = hashValue.ToString("x8", CultureInfo.InvariantCulture);

			return new(databaseIndex, databaseIdHash);
		}
	}
}
