/*
 * Client preferences for return style, maximum page size and error handling.
 */
namespace Aras.Server.Core.OData
{
    enum ReturnPreference { Minimal, Representation };
    interface IPreferences
    {
        ReturnPreference Return { get; }
        int Maxpagesize { get; }
        bool ContinueOnError { get; }
    }
}
