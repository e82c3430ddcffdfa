/*
 * Row choice: pick, create, or either, which is 0 and the default.
 */
namespace Aras.Server.Core
{
    internal enum NewRowMode
    {
        PickOrCreate = 0,
        PickOnly = 1,
        CreateOnly = 2
    }
}
