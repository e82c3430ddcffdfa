/*
 * Holds a database's zero-based index and its id hash; the constructor rejects a negative index
 * with ArgumentException and stores the hash unchecked.
 */
using System;

namespace Aras.Server.Core.Statistics
{
	/// <summary>
	/// Database information.
	/// </summary>
	internal class DatabaseInfo
	{
		internal DatabaseInfo(int databaseIndex, string databaseIdHash)
		{
			if (databaseIndex < 0)
			{
				throw new ArgumentException("Index cannot be less than zero.");
			}

			DatabaseIndex = databaseIndex;
			DatabaseIdHash = databaseIdHash;
		}


		internal int DatabaseIndex { get; }
		internal string DatabaseIdHash { get; }
	}
}
