namespace Aras.Server.Core
{
	/// <summary>
	/// The part of the workflow cache that the public cache API hands on.
	/// </summary>
	internal interface ICacheWorkflowPublic
	{
		/// <summary>
		/// The id of the default workflow map of the item type with the given id.
		/// </summary>
		string GetDefaultWorkflow(string id);
	}
}
