namespace Aras.Server.Core.Application.IdentityList
{
	/// <summary>
	/// Reads and sets the identity list kept for the session; registered also as <see cref="IGetIdentityListDb"/>.
	/// </summary>
	internal interface IIdentityListDbContainer : IGetIdentityListDb, ISetIdentityListDb
	{
	}
}
