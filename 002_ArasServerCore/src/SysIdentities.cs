/*
 * Read-only static properties each return one fixed 32-character identity id as a constant string,
 * so callers can match identity ids against these names. DynamicIdentitiesList collects seven of
 * them: Creator, Owner, Manager, Team, TeamGuest, TeamManager and TeamMember.
 */
using System.Collections.Generic;
using Aras.Server.Core.Abstractions.Internal;

namespace Aras.Server.Core
{
	internal static class SysIdentities
	{
		public static string Administrators { get { return "2618D6F5A90949BAA7E920D1B04C7EE1"; } }

		public static string Creator { get { return "8FE5430B42014D94AE83246F299D9CC4"; } }

		public static string Manager { get { return "9200A800443E4A5AAA80D0BCE5760307"; } }

		public static string Owner { get { return "538B300BB2A347F396C436E9EEE1976C"; } }

		public static string SuperUser { get { return "6B14D33C4A7D41C188CCF2BC15BD01A3"; } }

		public static string World { get { return "A73B655731924CD0B027E4F4D5FCC0A9"; } }

		public static string HistoryDaemon { get { return "0FFE0FD8B7254B47AF5DA4832B0CF58F"; } }

		public static string ConversionManager { get { return "694C8B27E5D940DAA8BD336E45EC3A63"; } }

		public static string Authenticators { get { return "1F34B37637F546D39C52823582AB708F"; } }

		public static string Team { get { return "275764859FDE49AF817571E8BFD8CBB5"; } }

		public static string TeamManager { get { return "60EBF9D1BB584921A73FA2F8D74DAF80"; } }

		public static string TeamMember { get { return "7635594273054F2BA32C1CADB31FD413"; } }

		public static string TeamGuest { get { return "65ABF0DF1F764001A2A91934910ED93D"; } }

		public static string UserAdministrators { get { return "9A31744D064D41009A26E458CC7AB874"; } }

		public static string UserReaders { get { return "77AAEBCE65A34EEC889DE1327C8AA2FC"; } }

		public static string FileAdministrators { get { return "4ACA79F318F7448A955AE595511AC789"; } }

		public static string EsAdministrator { get { return "5CD39F46882A4D5BB159CE963484CF4F"; } }

		public static string FileRepresentationManager { get { return "B9CE1580D60D492A970768E6832B9AD4"; } }

		public static string FileRepresentationAdmin { get { return "3B470337F37B4E15B8D8536C376B6314"; } }

		public static string FavoriteMustViewByReader { get { return "32FC798A2D3B4D30B58B378BE112C1C3"; } }

		public static string ForumReader { get { return "D8A0A5EA402541ABA632475CCEC2BAE5"; } }

		/// <summary>
		/// Filled once when the class is initialized by reading the properties above. Because it is
		/// a public List field, any change made by one caller is seen by every later reader.
		/// </summary>
		public static List<string> DynamicIdentitiesList = new List<string>()
		{
			SysIdentities.Creator,
			SysIdentities.Owner,
			SysIdentities.Manager,
			SysIdentities.Team,
			SysIdentities.TeamGuest,
			SysIdentities.TeamManager,
			SysIdentities.TeamMember
		};
	}
}
