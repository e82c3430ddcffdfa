/*
 * Reads info from a representation Item, builds a request Item from options, and validates that
 * info.
 */
using Aras.IOM;

namespace Aras.Server.FileRepresentations
{
    internal interface IFileRepresentation
    {
        FileRepresentationInfo GetFileRepresentationInfo(Item representationItem);
        Item GetFileRepresentationRequest(FileRepresentationRequestOptions Options);
        void ValidateRepresentation(FileRepresentationInfo representationInfo);
    }
}
