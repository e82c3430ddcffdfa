using System.Xml;

namespace Aras.Server.Core.AppliedUpdate.RunUpdate
{
	/// <summary>
	/// Defines parameters for <see cref="Command"/>
	/// </summary>
	/// <param name="Number">The number of the update to be executed</param>
	/// <param name="Name">The Update name</param>
	/// <param name="Data">The data node passed to the update method</param>
	/// <param name="Body">The source code of the update method</param>
	/// <param name="Type">The language of the update method</param>
	/// <param name="ExecuteAsPrivileged">Whether the update method runs as a privileged user</param>
	/// <param name="Iteration">The iteration used to run the update with</param>
	internal sealed record Request(
		string Number, 
		string Name, 
		XmlNode Data, 
		string Body, 
		string Type, 
		bool ExecuteAsPrivileged, 
		string Iteration);
}
