using System;
using System.Data;
using System.Data.Common;

namespace Gartatia.Util.Database
{
    /// <summary>
    ///     Provider-neutral data access: keeps the connection string and the <see cref="DbProviderFactory"/>
    ///     that makes connections, commands and adapters; the provider's own steps are left to subclasses.
    /// </summary>
    public abstract class Database
    {
        #region Fields
        private readonly string _connectionString;
        private readonly DbProviderFactory _dbProviderFactory;
        #endregion

        #region Constructors

        protected Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            _connectionString = connectionString;
            _dbProviderFactory = dbProviderFactory;
        }

        #endregion

        /// <summary>
        ///     Holds an open <see cref="DbConnection"/>; disposing it closes the connection only when it
        ///     was made to do so.
        /// </summary>
        protected class ConnectionWrapper : IDisposable
        {
            private readonly DbConnection _connection;
            private readonly bool _disposeInnerConnection;

            public ConnectionWrapper(DbConnection connection, bool disposeInnerConnection)
            {
                _connection = connection;
                _disposeInnerConnection = disposeInnerConnection;
            }

            public DbConnection Connection
            {
                get
                {
                    return _connection;
                }
            }

            public void Dispose()
            {
                if (_disposeInnerConnection)
                {
                    _connection.Dispose();
                }
            }
        }

        /// <summary>
        ///     Opens a new connection from the factory.
        /// </summary>
        /// <param name="disposeInnerConnection"><c>true</c> to close the connection when the wrapper is disposed.</param>
        /// <returns>A <see cref="ConnectionWrapper"/> around the open connection.</returns>
        protected ConnectionWrapper GetOpenConnection(bool disposeInnerConnection)
        {
            DbConnection connection = _dbProviderFactory.CreateConnection();
            connection.ConnectionString = ConnectionString;
            connection.Open();

            return new ConnectionWrapper(connection, disposeInnerConnection);
        }

        /// <summary>
        ///     Creates a command from the factory.
        /// </summary>
        /// <param name="commandType">The <see cref="CommandType"/> ( e.g. Text, StoredProcedure ) of the SQL Query.</param>
        /// <param name="commandText">The SQL, Procedure name, etc. to execute.</param>
        /// <param name="parameters">An array of <see cref="DbParameter"/> to pass as SQL Parameters.</param>
        /// <returns>The new <see cref="DbCommand"/>, with no connection.</returns>
        public DbCommand CreateCommand(CommandType commandType, string commandText, params DbParameter[] parameters)
        {
            DbCommand command = _dbProviderFactory.CreateCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;
            if (parameters != null)
            {
                command.Parameters.AddRange(parameters);
            }

            return command;
        }

        /// <summary>
        ///     Executes the command and returns the first column of the first row.
        /// </summary>
        /// <param name="command">
        ///     The <see cref="DbCommand"/> to execute; its own connection is used, opened when closed,
        ///     otherwise a new connection that is closed afterwards and taken off the command.
        /// </param>
        /// <returns>The first value of the result, or <c>null</c> when there is none.</returns>
        public object ExecuteScalar(DbCommand command)
        {
            if (command.Connection != null)
            {
                if (command.Connection.State == ConnectionState.Closed)
                {
                    command.Connection.Open();
                }

                return command.ExecuteScalar();
            }

            using (ConnectionWrapper wrapper = GetOpenConnection(true))
            {
                command.Connection = wrapper.Connection;
                try
                {
                    return command.ExecuteScalar();
                }
                finally
                {
                    // A disposed connection loses its connection string, so the command is left
                    // without it and can be run again.
                    command.Connection = null;
                }
            }
        }

        /// <summary>
        ///     Fills the Parameters of a stored-procedure <paramref name="command"/> from the server.
        /// </summary>
        /// <param name="command">
        ///     The stored-procedure <see cref="DbCommand"/>; its connection is left as it is, since the
        ///     parameters are read through a command of their own.
        /// </param>
        public void DiscoverParameters(DbCommand command)
        {
            using (ConnectionWrapper wrapper = GetOpenConnection(true))
            {
                using (DbCommand discoveryCommand = CreateCommand(command.CommandType, command.CommandText))
                {
                    discoveryCommand.Connection = wrapper.Connection;
                    DeriveParameters(discoveryCommand);

                    foreach (ICloneable parameter in discoveryCommand.Parameters)
                    {
                        command.Parameters.Add(parameter.Clone());
                    }
                }
            }
        }

        /// <summary>
        ///     Sends the added, changed and deleted rows of one table, all commands sharing one connection.
        /// </summary>
        /// <param name="dataSet">The <see cref="DataSet"/> that holds the table.</param>
        /// <param name="tableName">The name of the table to update.</param>
        /// <param name="insertCommand">The command for added rows, or <c>null</c>.</param>
        /// <param name="updateCommand">The command for changed rows, or <c>null</c>.</param>
        /// <param name="deleteCommand">The command for deleted rows, or <c>null</c>.</param>
        /// <returns>The number of rows updated.</returns>
        public int UpdateDataSet(
            DataSet dataSet,
            string tableName,
            DbCommand insertCommand,
            DbCommand updateCommand,
            DbCommand deleteCommand)
        {
            using (ConnectionWrapper wrapper = GetOpenConnection(true))
            {
                foreach (DbCommand command in new DbCommand[] { insertCommand, updateCommand, deleteCommand })
                {
                    if (command != null)
                    {
                        command.Connection = wrapper.Connection;
                    }
                }

                using (DbDataAdapter adapter = _dbProviderFactory.CreateDataAdapter())
                {
                    adapter.InsertCommand = insertCommand;
                    adapter.UpdateCommand = updateCommand;
                    adapter.DeleteCommand = deleteCommand;
                    SetUpRowUpdatedEvent(adapter);

                    return adapter.Update(dataSet, tableName);
                }
            }
        }

        /// <summary>
        ///     Reads a stored procedure's parameters from the server into <paramref name="command"/>.
        /// </summary>
        protected abstract void DeriveParameters(DbCommand command);

        /// <summary>
        ///     Attaches the provider's row-updated handler to <paramref name="adapter"/>.
        /// </summary>
        protected abstract void SetUpRowUpdatedEvent(DbDataAdapter adapter);

        #region Properties
        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
        }
        #endregion
    }
}
