/*
 * Runs each SqlDatabase job against a live SQL Server database named in the "StandIn" connection
 * string and checks the results. xUnit builds a new instance for every test, so the constructor
 * prepares the People table and the PeopleByName procedure each time, and every test gets its own
 * random name. The helpers insert rows, flatten an XmlReader into one string, build a detached
 * People table, and look up an Id by name. Tests read back through SqlDatabase itself or through
 * their own SqlConnection.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using Gartatia.Util.Database;
using Xunit;

namespace Gartatia.Tests
{
    /// <summary>
    /// Each Database job through SqlDatabase against the SQL Server stand-in that the test command starts.
    /// </summary>
    public class DatabaseTests
    {
        private static readonly string ConnectionString = ConfigurationManager.ConnectionStrings["StandIn"].ConnectionString;
        private readonly SqlDatabase _database = new SqlDatabase(ConnectionString);
        /// <summary>
        /// Thirty-two hex digits, new for each test instance, so rows from other tests never clash
        /// with the UNIQUE Name column; suffixed forms such as name + "taken" still fit the
        /// procedure's nvarchar(50).
        /// </summary>
        private readonly string _name = Guid.NewGuid().ToString("N");

        public DatabaseTests()
        {
            _database.ExecuteScalar(_database.CreateCommand(CommandType.Text, "CREATE TABLE IF NOT EXISTS People (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE)"));
            // CREATE PROCEDURE fails when the procedure already exists, and this constructor runs
            // before every test, so the catalogue is checked first.
            DbCommand exists = _database.CreateCommand(CommandType.Text, "SELECT COUNT(*) FROM sys.procedures WHERE name = @Name", new SqlParameter("@Name", "PeopleByName"));
            if (Convert.ToInt32(_database.ExecuteScalar(exists)) == 0)
            {
                _database.ExecuteScalar(_database.CreateCommand(CommandType.Text, "CREATE PROCEDURE PeopleByName @Name nvarchar(50) AS SELECT Id, Name FROM People WHERE Name = @Name FOR XML AUTO"));
            }
        }

        private int Insert(string name, DbTransaction transaction = null)
        {
            DbCommand command = _database.CreateCommand(CommandType.Text, "INSERT INTO People (Name) VALUES (@Name); SELECT @@IDENTITY", new SqlParameter("@Name", name));
            // Without a transaction the command has no connection, so ExecuteScalar has to supply
            // one. With a transaction the command must use the transaction's own connection, or
            // the insert would run outside it.
            command.Connection = transaction == null ? null : transaction.Connection;
            command.Transaction = transaction;
            return Convert.ToInt32(_database.ExecuteScalar(command));
        }

        /// <summary>
        /// Concatenates every top-level element, because FOR XML AUTO and RAW give one element per
        /// row with no single root.
        /// </summary>
        private static string Xml(XmlReader reader)
        {
            string xml = string.Empty;
            using (reader)
            {
                reader.MoveToContent();
                // ReadOuterXml moves past the element it returns, so the loop walks row by row.
                // When there are no rows, MoveToContent stops on no element and the result stays
                // empty, which the rollback test relies on.
                while (reader.NodeType == XmlNodeType.Element)
                {
                    xml += reader.ReadOuterXml();
                }
            }
            return xml;
        }

        /// <summary>
        /// Added to a new DataSet because UpdateDataSet takes a DataSet and a table name.
        /// </summary>
        private static DataTable People(params string[] names)
        {
            DataTable table = new DataSet().Tables.Add("People");
            DataColumn id = table.Columns.Add("Id", typeof(int));
            id.AutoIncrement = true;
            // A negative seed and step give the new rows -1, -2 and so on, which can never match a
            // database Id. The tests then expect UpdateDataSet to replace them with the real Ids.
            id.AutoIncrementSeed = -1;
            id.AutoIncrementStep = -1;
            table.Columns.Add("Name", typeof(string));
            foreach (string name in names)
            {
                // Passing null for the auto-increment column lets the table fill in the next
                // negative Id.
                table.Rows.Add(null, name);
            }
            return table;
        }

        private int IdOf(string name)
        {
            // Convert.ToInt32 turns the null from a query with no row into 0, so 0 means the name
            // is absent.
            return Convert.ToInt32(_database.ExecuteScalar(_database.CreateCommand(CommandType.Text, "SELECT Id FROM People WHERE Name = @Name", new SqlParameter("@Name", name))));
        }

        [Fact]
        public void D1_ConnectionStringBuilderParsesTheStringAndIsRebuiltAfterNull()
        {
            SqlConnectionStringBuilder builder = _database.ConnectionStringBuilder;

            Assert.Equal("127.0.0.1,14330", builder.DataSource);
            Assert.Equal("GartatiaTests", builder.InitialCatalog);
            // The builder is cached, and assigning null makes the next read build a fresh one from
            // the connection string.
            Assert.Same(builder, _database.ConnectionStringBuilder);
            _database.ConnectionStringBuilder = null;
            Assert.NotSame(builder, _database.ConnectionStringBuilder);
            Assert.Equal("GartatiaTests", _database.ConnectionStringBuilder.InitialCatalog);
        }

        [Fact]
        public void D2_ExecuteXmlReaderReturnsTheForXmlRowsOfTextAndProcedures()
        {
            int id = Insert(_name);

            string text = Xml(_database.ExecuteXmlReader("SELECT Id, Name FROM People WHERE Name = @Name FOR XML AUTO", new SqlParameter("@Name", _name)));
            // Both the text query and the procedure use FOR XML AUTO over the same columns, so
            // their output must match exactly.
            string procedure = Xml(_database.ExecuteXmlReader(CommandType.StoredProcedure, "PeopleByName", new SqlParameter("@Name", _name)));

            Assert.Equal(string.Format("<People Id=\"{0}\" Name=\"{1}\" />", id, _name), text);
            Assert.Equal(text, procedure);
        }

        [Fact]
        public void D2_ExecuteXmlReaderOpensTheCommandsOwnClosedConnection()
        {
            int id = Insert(_name);
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                DbCommand command = _database.CreateCommand(CommandType.Text, "SELECT Id FROM People WHERE Name = @Name FOR XML RAW", new SqlParameter("@Name", _name));
                command.Connection = connection;

                string xml = Xml(_database.ExecuteXmlReader(command));

                // The command's own closed connection is opened for the reader and is still open
                // when the reader has been read and disposed. The using block closes it.
                Assert.Equal(ConnectionState.Open, connection.State);
                Assert.Equal(string.Format("<row Id=\"{0}\" />", id), xml);
            }
        }

        [Fact]
        public void D2_ExecuteXmlReaderClosesAConnectionOfItsOwnAndTheCommandRunsAgain()
        {
            int id = Insert(_name);
            // With a pool of one connection and a two-second timeout, a connection that
            // ExecuteXmlReader opened and never released would make the next call wait for the
            // pool and time out. Three calls in a row therefore prove that each connection is
            // given back.
            SqlDatabase database = new SqlDatabase(ConnectionString + ";Max Pool Size=1;Connect Timeout=2");
            DbCommand command = database.CreateCommand(CommandType.Text, "SELECT Id FROM People WHERE Name = @Name FOR XML RAW", new SqlParameter("@Name", _name));

            Xml(database.ExecuteXmlReader("SELECT Id FROM People FOR XML RAW"));
            string first = Xml(database.ExecuteXmlReader(command));

            Assert.Equal(string.Format("<row Id=\"{0}\" />", id), first);
            Assert.Equal(first, Xml(database.ExecuteXmlReader(command)));
        }

        [Fact]
        public void D2_ExecuteXmlReaderInATransactionSeesItsRowUntilRollback()
        {
            string query = "SELECT Name FROM People WHERE Name = @Name FOR XML AUTO";
            string inside;
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                DbTransaction transaction = connection.BeginTransaction();
                Insert(_name, transaction);
                // Reads through the transaction, so the uncommitted insert is visible. Once rolled
                // back, the same query returns nothing and Xml gives an empty string.
                inside = Xml(_database.ExecuteXmlReader(transaction, query, new SqlParameter("@Name", _name)));
                transaction.Rollback();
            }

            Assert.Equal(string.Format("<People Name=\"{0}\" />", _name), inside);
            Assert.Equal(string.Empty, Xml(_database.ExecuteXmlReader(query, new SqlParameter("@Name", _name))));
        }

        [Fact]
        public void D2_ExecuteXmlReaderRefusesAQueryWithoutForXml()
        {
            Insert(_name);

            // A plain SELECT is expected to be refused with InvalidOperationException rather than
            // read as XML.
            Assert.Throws<InvalidOperationException>(() => _database.ExecuteXmlReader("SELECT Id, Name FROM People"));
        }

        [Fact]
        public void D3_DiscoverParametersReadsTheProcedureParameters()
        {
            DbCommand command = _database.CreateCommand(CommandType.StoredProcedure, "PeopleByName");

            _database.DiscoverParameters(command);

            // Discovery puts the return value first, then @Name. The nvarchar(50) parameter maps
            // to DbType.String with Size 50.
            Assert.Equal(new[] { "@RETURN_VALUE", "@Name" }, command.Parameters.Cast<DbParameter>().Select(p => p.ParameterName));
            Assert.Equal(ParameterDirection.ReturnValue, command.Parameters[0].Direction);
            Assert.Equal(DbType.String, command.Parameters[1].DbType);
            Assert.Equal(50, command.Parameters[1].Size);
        }

        [Fact]
        public void D4_UpdateDataSetSendsAddedChangedAndDeletedRows()
        {
            DataTable table = People(_name + "a", _name + "b");
            DbCommand insert = _database.CreateCommand(CommandType.Text, "INSERT INTO People (Name) VALUES (@Name)", new SqlParameter("@Name", SqlDbType.NVarChar, 50, "Name"));

            // The insert command only inserts and does not return the identity, yet both rows are
            // expected to carry their database Ids afterwards and be accepted as Unchanged.
            Assert.Equal(2, _database.UpdateDataSet(table.DataSet, "People", insert, null, null));
            Assert.Equal(IdOf(_name + "a"), table.Rows[0]["Id"]);
            Assert.Equal(IdOf(_name + "b"), table.Rows[1]["Id"]);
            Assert.Equal(DataRowState.Unchanged, table.Rows[0].RowState);

            table.Rows[0]["Name"] = _name + "c";
            table.Rows[1].Delete();
            DbCommand update = _database.CreateCommand(CommandType.Text, "UPDATE People SET Name = @Name WHERE Id = @Id",
                new SqlParameter("@Name", SqlDbType.NVarChar, 50, "Name"), new SqlParameter("@Id", SqlDbType.Int, 4, "Id"));
            DbCommand delete = _database.CreateCommand(CommandType.Text, "DELETE FROM People WHERE Id = @Id", new SqlParameter("@Id", SqlDbType.Int, 4, "Id"));
            // Taken before the update so the test can check that the UPDATE hit the same row.
            int id = (int)table.Rows[0]["Id"];

            // One modified row plus one deleted row gives 2 affected rows.
            Assert.Equal(2, _database.UpdateDataSet(table.DataSet, "People", null, update, delete));
            Assert.Equal(id, IdOf(_name + "c"));
            // Both old names are gone only if each IdOf returns 0.
            Assert.Equal(0, IdOf(_name + "a") + IdOf(_name + "b"));
        }

        [Fact]
        public void D4_AFailingRowGetsItsRowErrorWhileTheOthersGetTheirIds()
        {
            // The middle row of the table repeats this name, so its insert breaks the UNIQUE
            // constraint.
            Insert(_name + "taken");
            DataTable table = People(_name + "1", _name + "taken", _name + "2");
            DbCommand insert = _database.CreateCommand(CommandType.Text, "INSERT INTO People (Name) VALUES (@Name)", new SqlParameter("@Name", SqlDbType.NVarChar, 50, "Name"));

            // Only 2 of the 3 rows succeed. The failed row stays Added with a RowError, and the
            // update carries on to the third row.
            Assert.Equal(2, _database.UpdateDataSet(table.DataSet, "People", insert, null, null));
            Assert.StartsWith("Failed to update row, ", table.Rows[1].RowError);
            Assert.Equal(DataRowState.Added, table.Rows[1].RowState);
            Assert.Equal(IdOf(_name + "1"), table.Rows[0]["Id"]);
            Assert.Equal(IdOf(_name + "2"), table.Rows[2]["Id"]);
        }

        [Fact]
        public void D5_ExecuteScalarReturnsTheFirstValueOnAConnectionItClosesAndRunsAgain()
        {
            int id = Insert(_name);
            DbCommand command = _database.CreateCommand(CommandType.Text, "SELECT Name, Id FROM People WHERE Id = @Id", new SqlParameter("@Id", id));

            // The query lists Name before Id, so the first column of the first row, the name,
            // comes back. Running the command twice shows it is reusable, and its connection is
            // detached again afterwards.
            Assert.Equal(_name, _database.ExecuteScalar(command));
            Assert.Equal(_name, _database.ExecuteScalar(command));
            Assert.Null(command.Connection);
        }
    }
}
