/*
 * String constants naming the discussion and board feed types.
 */
namespace Aras.Server.SSVC
{
	internal class FeedType
	{
		internal const string Discussion = "DISCUSSION";
		internal const string Board = "BOARD";
	}
}
