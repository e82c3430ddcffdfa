/*
 * Wraps a SqlCommand created by the database object and runs it either into a DataSet or as a
 * non-query. Each run first copies the parameter collection into the SqlCommand, then executes
 * through a retry policy. It logs the first 256 characters of the sanitized command text along
 * with elapsed milliseconds, which are measured only when Trace logging is enabled. SqlExceptions
 * that KnownSqlExceptionsFactory recognises become InnovatorDatabaseException; other exceptions
 * propagate unchanged. Dispose releases the SqlCommand once.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Aras.Server.Core.DBClasses;
using Aras.Server.Core.DBClasses.LoggerExtensions;
using Aras.Veracode;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Polly;

namespace Aras.Server.Core
{
    /// <summary>
    /// Represents a Transact-SQL statement or stored procedure to execute against database.
    /// </summary>
    internal class InnovatorSQLServerDbCommand : InnovatorDBCommand
    {
        internal SqlCommand SqlCommand { get; private set; }

        private readonly Microsoft.Extensions.Logging.ILogger _logger;

        internal InnovatorSQLServerDbCommand(string cmdText, InnovatorSQLServerDatabase dbConnection, Microsoft.Extensions.Logging.ILogger logger)
            : this(cmdText, CommandType.Text, dbConnection, logger)
        {
        }

        internal InnovatorSQLServerDbCommand(
            string cmdText,
            CommandType commandType,
            InnovatorSQLServerDatabase dbConnection,
            Microsoft.Extensions.Logging.ILogger logger)
        {
            // The database object creates the SqlCommand, so it carries whatever connection and
            // transaction that object supplies.
            this.SqlCommand = dbConnection.CreateSqlCommand(cmdText, commandType);
            this._logger = logger;
            _retryObj = new RetrySqlObjectProvider(_logger).GetRetryObject();
        }

        internal override InnovatorDataSet ExecuteReader()
        {
            // Passing 0 and 0 takes the paged Fill branch, where a maxRecords of 0 makes Fill
            // return every row from the first record onward.
            return new InnovatorDataSet(ExecuteReaderNative(0, 0));
        }

        internal void Prepare()
        {
            SqlCommand?.Prepare();
        }

        /// <summary>
        /// One retry policy per command instance, reused by every execution of it.
        /// </summary>
        private readonly Policy _retryObj;

        internal DataSet ExecuteReaderNative(int startRecord, int maxRecords)
        {
            DataSet dataSet = null;
            PrepareParameters();
            try
            {
                using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(SqlCommand))
                {
                    dataSet = InnovatorSQLServerDatabase.CreateDataSet();

                    Stopwatch? timer = null;
                    if (_logger.IsEnabled(LogLevel.Trace))
                    {
                        timer = new Stopwatch();
                        timer.Start();
                    }

                    // Passing -1 for either argument selects the plain Fill. Otherwise rows go
                    // into a table named "unexisting_table_name", starting at startRecord.
                    if (startRecord > -1 && maxRecords > -1)
                    {
                        // Each Fill attempt starts from an empty dataSet, so rows read before a failure
                        // are removed.
                        _retryObj.Execute(() => { dataSet.Clear(); sqlAdapter.Fill(dataSet, startRecord, maxRecords, "unexisting_table_name"); });
                    }
                    else
                    {
                        _retryObj.Execute(() => { dataSet.Clear(); sqlAdapter.Fill(dataSet); });
                    }
                    timer?.Stop();
                    _logger.DbRequestTrace(
                        VeracodeHelper.SanitizeString(SqlCommand.CommandText.Substring(0, Math.Min(SqlCommand.CommandText.Length, 256))),
                        timer?.ElapsedMilliseconds);
                    // Clearing the local before returning stops the finally block from disposing
                    // the DataSet handed to the caller; on an exception it is still set and gets
                    // disposed.
                    var ds = dataSet;
                    dataSet = null;
                    return ds;
                }
            }
            catch (SqlException e)
            {
                _logger.DbRequestFailed(e.Message, Environment.StackTrace, VeracodeHelper.SanitizeString(SqlCommand.CommandText.Substring(0, Math.Min(SqlCommand.CommandText.Length, 256))));
                // A recognised SqlException is replaced by the mapped exception; any other is
                // rethrown with its original stack trace.
                if (KnownSqlExceptionsFactory.TryGetInstance(e, out InnovatorDatabaseException knowedException))
                {
                    throw knowedException;
                }

                throw;
            }
            finally
            {
                dataSet?.Dispose();
            }
        }

        internal override int ExecuteUpdater()
        {
            PrepareParameters();
            try
            {
                Stopwatch? timer = null;
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    timer = new Stopwatch();
                    timer.Start();
                }
                // ExecuteNonQuery runs inside the retry policy, so a retried statement can run
                // more than once; the result is the affected-row count.
                var result = _retryObj.Execute(() => SqlCommand.ExecuteNonQuery());
                timer?.Stop();
                _logger.DbRequestTrace(
                    VeracodeHelper.SanitizeString(SqlCommand.CommandText.Substring(0, Math.Min(SqlCommand.CommandText.Length, 256))),
                    timer?.ElapsedMilliseconds);
                return result;
            }
            catch (SqlException e)
            {
                _logger.DbRequestFailed(e.Message, Environment.StackTrace, VeracodeHelper.SanitizeString(SqlCommand.CommandText.Substring(0, Math.Min(SqlCommand.CommandText.Length, 256))));
                if (KnownSqlExceptionsFactory.TryGetInstance(e, out InnovatorDatabaseException knowedException))
                {
                    throw knowedException;
                }
                else
                {
                    throw;
                }
            }
        }

        private void PrepareParameters()
        {
            if (Parameters != null)
            {
                // When the collection is empty, the SqlCommand's existing parameters are left as
                // they are; otherwise they are cleared and rebuilt in collection order.
                if (Parameters.Count > 0)
                {
                    this.SqlCommand.Parameters.Clear();
                    for (Int32 icnt = 0; icnt < Parameters.Count; icnt++)
                    {
                        InnovatorDBCommandParameter param = Parameters[icnt];
                        var paramValue = param.Value;
                        // Null values become DBNull so the provider sends SQL NULL. Structured
                        // parameters keep a null value.
                        if (paramValue == null
                            && param.DataType != InnovatorDataType.structured_)
                        {
                            paramValue = DBNull.Value;
                        }

                        // Undefined type lets AddWithValue infer the SQL type from the value.
                        // Structured binds a table-valued parameter under SqlTypeName. Every other
                        // type uses the mapped SqlDbType and size.
                        if (param.DataType == InnovatorDataType.undefined)
                        {
                            this.SqlCommand.Parameters.AddWithValue(param.Name, paramValue);
                        }
                        else if (param.DataType == InnovatorDataType.structured_)
                        {
                            var sqlParam = this.SqlCommand.Parameters.AddWithValue(param.Name, paramValue);
                            sqlParam.SqlDbType = SqlDbType.Structured;
                            sqlParam.TypeName = param.SqlTypeName;
                        }
                        else
                        {
                            Int32 iSize = InnovatorSQLServerDatabase.GetSqlDbTypeSize(param.DataType);
                            this.SqlCommand.Parameters.Add(param.Name, InnovatorSQLServerDatabase.GetSqlDbType(param.DataType), iSize).Value = paramValue;
                        }
                    }
                }
            }
        }


        private bool _disposed;

        protected override void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing. The SqlCommand is only disposed
            // when disposing is true.
            if (!this._disposed)
            {
                if (disposing && this.SqlCommand != null)
                {
                    SqlCommand.Dispose();
                    SqlCommand = null;
                }
                base.Dispose(disposing);
                this._disposed = true;
            }
        }
    }
}
