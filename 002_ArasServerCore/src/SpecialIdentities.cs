/*
 * Holds the creator, manager and owner identity ids, fixed when the object is built.
 */
namespace Aras.Server.Core {
	internal class SpecialIdentities {
		public SpecialIdentities(string creatorId, string managerId, string ownerId) {
			Creator = creatorId;
			Manager = managerId;
			Owner = ownerId;
		}

		public string Creator { get; }
		public string Manager { get; }
		public string Owner { get; }

	}
}
