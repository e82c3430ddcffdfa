/*
 * All is 0 and so is the default. Version1 and Version2 follow it.
 */
namespace Aras.Server.Core.MetaDataInfo
{
    internal enum ServerEventVersion
    {
        All,
        Version1,
        Version2
    }
}
