namespace Aras.Server.Core.Authenticate
{
	using Aras.Mediator;

	/// <summary>
	/// Asks whether the item type named ItemTypeNm has a property named PropNm.
	/// </summary>
	internal sealed record DoesItemTypeHaveProperty(string ItemTypeNm, string PropNm) : IAction<bool>;
}
