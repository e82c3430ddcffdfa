using System.Xml;

namespace Aras.Server.Core
{
    /// <summary>
    /// Looks up identities: by name, of a user, and the identity that a system identity such as
    /// Creator, Owner or Manager stands for on a given item.
    /// </summary>
    public interface IIdentityModule
    {
        string GetIdentityIdByName(string name);

        string GetIdentityIdByUserId(string userId);

        /// <summary>
        /// The alias identity ids of the user, comma separated; an empty user id means the
        /// current user.
        /// </summary>
        string GetUserAliases(string userId);

        /// <summary>
        /// The name of the identity that identityName stands for on item; a name that is no
        /// system identity comes back unchanged.
        /// </summary>
        string GetSystemIdentity(string identityName, XmlElement item);
    }
}
