/*
 * Holds the database got with DatabaseGetType.OpenConnection from construction until Dispose,
 * which closes its connection once and clears Connection so repeat calls do nothing.
 */
using System;

namespace Aras.Server.Core
{
  sealed internal class DbConnectionWrapper : IDisposable
  {
    internal IInnovatorDatabase Connection { get; private set; }

    internal DbConnectionWrapper(IDatabase database)
    {
      this.Connection = database.GetDatabaseOrThrowException(DatabaseGetType.OpenConnection);
    }
    #region IDisposable Members

    public void Dispose()
    {
      if (this.Connection != null)
      {
        this.Connection.CloseConnection();
        this.Connection = null;
      }
    }

    #endregion
  }
}
