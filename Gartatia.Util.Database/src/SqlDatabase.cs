using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.Xml;
using System.Xml.XPath;

namespace Gartatia.Util.Database
{
    public class SqlDatabase : Database
    {
        #region Fields
        private SqlConnectionStringBuilder _connectionStringBuilder;
        #endregion

        #region Constructors

        public SqlDatabase(string connectionString)
            : base(connectionString, SqlClientFactory.Instance)
        {
        }

        #endregion

        /// <summary>
        ///     Executes the <see cref="SqlCommand"/> and returns the results as an <see cref="XmlReader"/> object.
        /// </summary>
        /// <param name="transaction">The <see cref="DbTransaction"/> to execute the command in, or <c>null</c>.</param>
        /// <param name="command">
        /// 	<para>The <see cref="SqlCommand"/> to execute.</para>
        /// </param>
        /// <returns>
        ///     <para>An <see cref="XmlReader"/> object.</para>
        /// </returns>
        /// <exception cref="InvalidOperationException">
        /// 	<para>A database connection could not be opened.</para>
        /// </exception>
        /// <exception cref="SqlException">
        /// 	<para>An error occurred while executing <paramref name="command"/>.</para>
        /// </exception>
        public XmlReader ExecuteXmlReader(DbTransaction transaction, DbCommand command)
        {
            // A transaction takes precedence: its connection replaces whatever connection the
            // command already had, so the command and transaction always share one connection.
            if (transaction != null)
            {
                command.Transaction = transaction;
                command.Connection = transaction.Connection;
            }
            else if (command.Connection != null)
            {
                // Only a closed connection is opened; any other state is left as it is, and this
                // method does not close a connection the caller supplied.
                if (command.Connection.State == ConnectionState.Closed)
                {
                    command.Connection.Open();
                }
            }
            else
            {
                // The connection comes from the wrapper and is cast to SqlConnection, so the base
                // factory must yield SqlClient connections. The reader cannot close it, so the result
                // is read into memory and the connection closed before the command is left without it.
                using (ConnectionWrapper wrapper = GetOpenConnection(true))
                {
                    command.Connection = (SqlConnection)wrapper.Connection;
                    try
                    {
                        using (XmlReader reader = ((SqlCommand)command).ExecuteXmlReader())
                        {
                            return new XPathDocument(reader).CreateNavigator().ReadSubtree();
                        }
                    }
                    finally
                    {
                        command.Connection = null;
                    }
                }
            }

            // The cast throws InvalidCastException for any command that is not a SqlCommand; only
            // SqlCommand offers ExecuteXmlReader.
            return ((SqlCommand)command).ExecuteXmlReader();
        }

        #region ExecuteXmlReader Overloads
        /// <summary>
        ///     Executes the SQL in the context of a transaction and returns the results <see cref="XmlReader"/> object.
        /// </summary>
        /// <param name="transaction">The <see cref="DbTransaction"/> to execute the command in.</param>
        /// <param name="commandType">The <see cref="CommandType"/> ( e.g. Text, StoredProcedure ) of the SQL Query.</param>
        /// <param name="commandText">The SQL, Procedure name, etc. to execute.</param>
        /// <param name="parameters">An array of <see cref="DbParameter"/> to pass as SQL Parameters.</param>
        /// <returns>An <see cref="XmlReader"/> object representing the results of the SQL Query.</returns>
        public XmlReader ExecuteXmlReader(
            DbTransaction transaction,
            CommandType commandType,
            string commandText,
            params DbParameter[] parameters)
        {

            // The command is disposed once the reader is returned; the reader holds the results,
            // not the command.
            using (DbCommand command = CreateCommand(commandType, commandText, parameters))
            {
                return ExecuteXmlReader(transaction, command);
            }
        }

        /// <summary>
        ///     Executes the SQL in the context of a transaction and returns the results as an <see cref="XmlReader"/> object.
        /// </summary>
        /// <param name="transaction">The <see cref="DbTransaction"/> to execute the command in.</param>
        /// <param name="commandText">The SQL to execute.</param>
        /// <param name="parameters">An array of <see cref="DbParameter"/> to pass as SQL Parameters.</param>
        /// <returns>An <see cref="XmlReader"/> object representing the results of the SQL Query.</returns>
        public XmlReader ExecuteXmlReader(
            DbTransaction transaction,
            string commandText,
            params DbParameter[] parameters)
        {
            return ExecuteXmlReader(transaction, CommandType.Text, commandText, parameters);
        }

        /// <summary>
        ///     Executes the supplied <see cref="DbCommand"/> and returns the results as an <see cref="XmlReader"/>.
        /// </summary>
        /// <param name="command">The <see cref="DbCommand"/> to execute.</param>
        /// <returns>An <see cref="XmlReader"/> object representing the results of the <see cref="DbCommand">Command</see>.</returns>
        public XmlReader ExecuteXmlReader(DbCommand command)
        {
            // The cast picks the transaction overload with no transaction, so the command's own
            // connection or a new one is used.
            return ExecuteXmlReader((DbTransaction)null, command);
        }

        /// <summary>
        ///     Executes the SQL and returns the results as an <see cref="XmlReader"/>.
        /// </summary>
        /// <param name="commandType">The <see cref="CommandType"/> ( e.g. Text, StoredProcedure ) of the SQL Query.</param>
        /// <param name="commandText">The SQL, Procedure name, etc. to execute.</param>
        /// <param name="parameters">An array of <see cref="DbParameter"/> to pass as SQL Parameters.</param>
        /// <returns>An <see cref="XmlReader"/> object representing the results of the SQL Query.</returns>
        public XmlReader ExecuteXmlReader(
            CommandType commandType,
            string commandText,
            params DbParameter[] parameters)
        {
            return ExecuteXmlReader((DbTransaction)null, commandType, commandText, parameters);
        }

        /// <summary>
        ///     Executes the SQL query passed as <paramref name="commandText"/>, and returns an <see cref="XmlReader"/>.
        /// </summary>
        /// <param name="commandText">The SQL Query to execute against the database as an XmlReader.</param>
        /// <param name="parameters">The <see cref="DbParameter"/>s to pass to the query.</param>
        /// <returns>An <see cref="XmlReader"/> that contains the results of the SQL Query.</returns>
        public XmlReader ExecuteXmlReader(
            string commandText,
            params DbParameter[] parameters)
        {
            return ExecuteXmlReader((DbTransaction)null, CommandType.Text, commandText, parameters);
        }
        #endregion

        protected override void DeriveParameters(DbCommand command)
        {
            // This round-trips to the server to read the procedure's parameter list, so the
            // command must name a stored procedure and have a usable connection.
            SqlCommandBuilder.DeriveParameters((SqlCommand)command);
        }

        /// <summary>
        /// Each adapter update raises OnSqlRowUpdated once per row, which fills in identities and
        /// marks skipped rows.
        /// </summary>
        protected override void SetUpRowUpdatedEvent(DbDataAdapter adapter)
        {
            ((SqlDataAdapter)adapter).RowUpdated += new SqlRowUpdatedEventHandler(OnSqlRowUpdated);
        }

        private void OnSqlRowUpdated(object sender, SqlRowUpdatedEventArgs e)
        {
            // Only error-free inserts get the generated identity; updates and deletes keep their
            // values.
            if (e.Errors == null
                && e.StatementType == StatementType.Insert)
            {
                // Create new Command to retrieve auto-generated value.
                SqlCommand cmdNewID = new SqlCommand();
                // The query must run on the insert's own connection, because @@IDENTITY returns
                // the last identity generated on that connection.
                cmdNewID.Connection = e.Command.Connection;
                // The identity comes back as a numeric value, so a value above Int32.MaxValue
                // makes the conversion throw OverflowException.
                cmdNewID.CommandText = "SELECT @@IDENTITY";

                // Retrieve the auto-generated value.
                object retValue = ExecuteScalar(cmdNewID);

                // Set the auto-generated value in the representing DataTable row.
                if (retValue != null)
                {
                    // Loop through the columns in the DataTable to locate the auto
                    // increment column.
                    foreach (DataColumn col in e.Row.Table.Columns)
                    {
                        // Only the first auto-increment column receives the value; the loop
                        // returns after it. With no such column, the value is discarded.
                        if (col.AutoIncrement)
                        {
                            // Need to set to false to assign value.
                            col.ReadOnly = false;
                            // Set the auto-generated value.
                            e.Row[col] = Convert.ToInt32(retValue);
                            // Accepting here marks the row Unchanged, so the identity written by
                            // the client is not treated as a pending edit to send back.
                            e.Row.AcceptChanges();
                            return;
                        }
                    }
                }
            }
            else if (e.RecordsAffected == 0 && e.Errors != null)
            {
                // This runs only when nothing was affected and errors exist, for example when the
                // row no longer matches on the server. The message is kept on the row so callers
                // can show it.
                e.Row.RowError = "Failed to update row, it might be deleted by other user, please reload data. ";
                e.Row.RowError += e.Errors;

                // Skipping lets the adapter carry on with the remaining rows instead of throwing
                // on this one.
                e.Status = UpdateStatus.SkipCurrentRow;
            }
        }

        #region Properties
        public SqlConnectionStringBuilder ConnectionStringBuilder
        {
            get
            {
                // The builder is created lazily from ConnectionString on first read. Assigning
                // null makes the next read rebuild it from ConnectionString.
                if (_connectionStringBuilder == null)
                {
                    _connectionStringBuilder = new SqlConnectionStringBuilder(ConnectionString);
                }

                return _connectionStringBuilder;
            }
            set
            {
                _connectionStringBuilder = value;
            }
        }
        #endregion




    }
}
