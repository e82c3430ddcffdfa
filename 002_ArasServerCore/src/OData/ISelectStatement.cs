/*
 * A parsed select clause: its properties, raw text and flags for selecting everything.
 */
using System.Collections.Generic;
namespace Aras.Server.Core.OData
{
    interface ISelectStatement
    {
        ICollection<ISelectPropertyInfo> SelectProperties { get; }
        string RawContent { get; }
        bool SelectAllProps { get; }
        bool SelectAllXProps { get; }
        string GetStringRepresentation();
    }
}
