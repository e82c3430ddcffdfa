/*
 * Describes one table index, with its key and included columns and uniqueness, for the index
 * methods of InnovatorDatabase.
 */
using System.Collections.Generic;

namespace Aras.Server.Core
{
    class DBIndexInfo
    {
        public string TableName { get; set; }
        public string IndexName { get; set; }
        public IEnumerable<string> IndexColumnNames { get; set; }
        public IEnumerable<string> IncludedColumnNames { get; set; }
        public bool IsUnique { get; set; }
    }
}
