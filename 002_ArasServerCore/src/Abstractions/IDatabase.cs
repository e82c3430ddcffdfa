/*
 * Describes database access: the database name and connect type, the InnovatorDatabase in use,
 * active databases mapped to integers, global variable setup by database name, and transaction
 * commit, rollback and connection closing.
 */
namespace Aras.Server.Core.Abstractions
{
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public interface IDatabase
    {
        String DatabaseName { get; }

        String DatabaseConnectType { get; set; }

        Dictionary<InnovatorDatabase, int> ActiveDatabases { get; }

        InnovatorDatabase InnDatabase { get; set; }

        Boolean InitGlobalDBVariables(String dbName);

        InnovatorDatabase GetDatabase();

        InnovatorDatabase GetDatabase(Int32 flag);

        void CommitTransactions();

        void RollbackDBTransactions();

        void CloseDBConnections();

        String GenerateTableName(String itemTypeName);

        /// <summary>
        /// With the true flag, any call to this member is a compile error.
        /// </summary>
        [Obsolete("Obsolete since 9.3 SP6. Do not use in core. Use Innovator.getNextSequence instead.", true)]
        void GetNextSequence(ref XmlDocument itemDom, ref XmlDocument responseDom);
    }
}
