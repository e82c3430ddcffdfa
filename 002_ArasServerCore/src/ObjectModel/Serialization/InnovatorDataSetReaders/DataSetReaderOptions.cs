/*
 * Bit flags that combine with |. For example, DoExpand | SelectSubList gives 1 + 4 = 5.
 */
using System;

namespace Aras.Server.Core.ObjectModel.Serialization.InnovatorDataSetReaders
{
    [Flags]
    internal enum DataSetReaderOptions
    {
        None,
        DoExpand = 1,
        SelectIsEmpty = 2,
        SelectSubList = 4
    }
}
