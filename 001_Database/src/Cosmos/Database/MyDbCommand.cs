/*
 * Wraps one configured SQL statement or stored procedure so it can be run as a non-query, a scalar
 * lookup or a DataTable fill. The constructor resolves a named connection string from the
 * application configuration, picks the ADO.NET provider factory it names, and builds the
 * connection and command once. Each execution method then attaches the supplied parameters on
 * first use, opens the connection, runs the command and closes it. Database errors are rethrown as
 * MyExceptions tagged Database, and anything else as Other. Dispose drops the held references and
 * closes the connection if it is still open.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.Common;

namespace Cosmos.Database
{
    /// <summary>
    /// One instance holds one command text, so calling several execution methods reuses the same
    /// command and parameter collection.
    /// </summary>
    public class MyDbCommand : IDisposable
    {
        #region Class Level Variables
        private DbConnection dbConnection;
        private DbCommand dbCommand;
        private DbTransaction dbTransaction;
        private DbProviderFactory dbProviderFactory;
        private DbParameter[] dbParameters;
        private DbDataAdapter dbDataAdapter;

        private CommandType commandType;
        private string commandText;
        /// <summary>
        /// When true, Execute runs inside a transaction that it commits itself; the two retrieval
        /// methods ignore this flag.
        /// </summary>
        private bool useTransaction = false;
        #endregion

        #region Public Constructor
        public MyDbCommand(string keyNameFromWebConfigFile
            , string commandText
            , System.Data.CommandType commandType
            , DbParameter[] parameters
            , bool useTransaction)
        {
            this.commandText = commandText;
            this.commandType = commandType;
            this.dbParameters = parameters;
            this.useTransaction = useTransaction;

            ConnectionStringSettings dbConnectionString = null;
            // A null or empty key, or a key missing from the configuration, leaves
            // dbConnectionString null and leads to the throw below; the indexer returns null for
            // an unknown name rather than throwing.
            if (!String.IsNullOrEmpty(keyNameFromWebConfigFile))
            {
                dbConnectionString = ConfigurationManager.ConnectionStrings[keyNameFromWebConfigFile];
                if (dbConnectionString != null)
                {
                    // The provider invariant name stored with the connection string selects the
                    // factory, so the same class serves any registered provider.
                    this.dbProviderFactory = DbProviderFactories.GetFactory(dbConnectionString.ProviderName);
                    this.dbConnection = dbProviderFactory.CreateConnection();
                    this.dbConnection.ConnectionString = dbConnectionString.ConnectionString;
                    this.dbCommand = dbProviderFactory.CreateCommand();
                    this.dbCommand.Connection = this.dbConnection;
                    this.dbCommand.CommandText = this.commandText;
                    this.dbCommand.CommandType = this.commandType;
                }
            }
            if (dbConnectionString == null)
                throw new MyExceptions(new System.Configuration.Provider.ProviderException()
                    , ExceptionTypes.Provider);
        }
        #endregion

        #region Public Methods
        public void Execute()
        {
            try
            {
                this.dbConnection.Open();
                // The transaction is begun only after Open, because BeginTransaction needs an open
                // connection, and it must be assigned to the command before execution.
                if (this.useTransaction)
                {
                    this.dbTransaction = this.dbConnection.BeginTransaction();
                    this.dbCommand.Transaction = dbTransaction;
                }
                // The Count check stops a second call on the same instance from adding the same
                // parameters again.
                if (this.dbParameters != null && this.dbCommand.Parameters.Count == 0)
                    this.dbCommand.Parameters.AddRange(this.dbParameters);

                this.dbCommand.ExecuteNonQuery();
                // Commit is reached only when a transaction was begun above and ExecuteNonQuery
                // returned without throwing.
                if (this.dbCommand.Transaction != null)
                    this.dbCommand.Transaction.Commit();
                this.dbConnection.Close();
            }
            catch (System.Data.Common.DbException dbException)
            {
                throw new MyExceptions(dbException, ExceptionTypes.Database);
            }
            catch (Exception ex)
            {
                throw new MyExceptions(ex, ExceptionTypes.Other);
            }
        }

        public object RetrieveScalar()
        {
            object result = null;
            // Parameters are attached here before the try block, so a failure at this step is not
            // wrapped in MyExceptions.
            if (this.dbParameters != null && this.dbCommand.Parameters.Count == 0)
                this.dbCommand.Parameters.AddRange(this.dbParameters);

            try
            {
                this.dbConnection.Open();
                // ExecuteScalar returns the first column of the first row, null when there are no
                // rows, and DBNull.Value when that cell holds a database null.
                result = this.dbCommand.ExecuteScalar();
                this.dbConnection.Close();
            }
            catch (System.Data.Common.DbException dbException)
            {
                throw new MyExceptions(dbException, ExceptionTypes.Database);
            }
            catch (Exception ex)
            {
                throw new MyExceptions(ex, ExceptionTypes.Other);
            }
            return result;
        }

        public DataTable RetrieveDataTable()
        {
            DataTable dataTable = new DataTable();
            try
            {
                if (this.dbParameters != null && this.dbCommand.Parameters.Count == 0)
                    this.dbCommand.Parameters.AddRange(this.dbParameters);

                // A new adapter is created on each call and given the shared command as its
                // SelectCommand. Fill adds the returned columns and rows to the new table, which
                // stays empty when the query yields no rows.
                dbDataAdapter = this.dbProviderFactory.CreateDataAdapter();

                this.dbConnection.Open();
                this.dbDataAdapter.SelectCommand = this.dbCommand;
                this.dbDataAdapter.Fill(dataTable);
                this.dbConnection.Close();
            }
            catch (DbException dbException)
            {
                throw new MyExceptions(dbException, ExceptionTypes.Database);
            }
            catch (Exception ex)
            {
                throw new MyExceptions(ex, ExceptionTypes.Other);
            }
            return dataTable;
        }
        #endregion

        #region IDisposable Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the disposing path does any work. The finalizer passes false and so touches
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (commandText != null) commandText = null;

                if (dbParameters != null) dbParameters = null;

                if (dbProviderFactory != null) dbProviderFactory = null;

                if (dbTransaction != null) dbTransaction = null;

                if (dbCommand != null) dbCommand = null;

                if (dbDataAdapter != null) dbDataAdapter = null;

                // Closing here releases a connection that is still open, so it does not stay open
                // once the instance is disposed.
                if (dbConnection.State != ConnectionState.Closed) dbConnection.Close();
            }
        }
        ~MyDbCommand()
        {
            Dispose(false);
        }
        #endregion
    }
}
