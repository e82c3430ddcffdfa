/*
 * Holds the item attribute names where, idlist and id as constants.
 */
namespace Aras.Server.Core
{
    internal static class ItemAttribute
    {
        public const string Where = "where";
        public const string IdList = "idlist";
        public const string Id = "id";
    }
}
