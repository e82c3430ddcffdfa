/*
 * Permission checks for file representations: an identity membership test and an add check.
 */
using Aras.IOM;

namespace Aras.Server.FileRepresentations
{
    internal interface IFileRepresentationPermissions
    {
        bool IsUserMemberOfAnyFileRepresentationIdentity();
        void CheckCanAddPermission(Item representation);
    }
}
