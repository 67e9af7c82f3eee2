/*
 * Creates the Names table, and the NamesByName procedure when sys.procedures lacks it, so the
 * program can be run again. It then adds one row per argument to an in-memory DataSet and sends
 * the rows through UpdateDataSet, which opens its own connection. Finally it reads each name back
 * as XML through the procedure, whose parameters come from the server.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Xml;

namespace Gartatia.Util.Database.Example
{
    /// <summary>
    /// Inserts the names given on the command line with UpdateDataSet and prints the Id each one got,
    /// then each name's row as XML through a stored procedure whose parameters are discovered.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            SqlDatabase database = new SqlDatabase(ConfigurationManager.ConnectionStrings["Example"].ConnectionString);
            Console.WriteLine("DataSource: {0}, InitialCatalog: {1}", database.ConnectionStringBuilder.DataSource, database.ConnectionStringBuilder.InitialCatalog);

            // The stand-in runs the table's SQL on SQLite, in SQLite's dialect.
            database.ExecuteScalar(database.CreateCommand(CommandType.Text, "CREATE TABLE IF NOT EXISTS Names (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL UNIQUE)"));
            DbCommand exists = database.CreateCommand(CommandType.Text, "SELECT COUNT(*) FROM sys.procedures WHERE name = @Name", new SqlParameter("@Name", "NamesByName"));
            if (Convert.ToInt32(database.ExecuteScalar(exists)) == 0)
            {
                database.ExecuteScalar(database.CreateCommand(CommandType.Text, "CREATE PROCEDURE NamesByName @Name nvarchar(50) AS SELECT Id, Name FROM Names WHERE Name = @Name FOR XML AUTO"));
            }

            DataSet dataSet = new DataSet();
            DataTable table = dataSet.Tables.Add("Names");
            DataColumn id = table.Columns.Add("Id", typeof(int));
            id.AutoIncrement = true;
            // With seed and step both -1, three names get the temporary Ids -1, -2 and -3, which
            // cannot clash with the Ids the database assigns.
            id.AutoIncrementSeed = -1;
            id.AutoIncrementStep = -1;
            table.Columns.Add("Name", typeof(string));
            foreach (string name in args)
            {
                // A null Id lets the column's auto-increment fill it in.
                table.Rows.Add(null, name);
            }
            // The source column "Name" makes the adapter copy each row's Name into @Name before
            // that row's insert.
            DbCommand insert = database.CreateCommand(CommandType.Text, "INSERT INTO Names (Name) VALUES (@Name)", new SqlParameter("@Name", SqlDbType.NVarChar, 50, "Name"));
            // Every row here is newly added, so no update or delete command is needed.
            database.UpdateDataSet(dataSet, "Names", insert, null, null);
            foreach (DataRow row in table.Rows)
            {
                // A row error ends with the whole exception; its first line says what failed.
                Console.WriteLine(row.HasErrors ? "{1}: {2}" : "{1}: Id {0}", row["Id"], row["Name"], row.RowError.Split('\n')[0]);
            }

            DbCommand byName = database.CreateCommand(CommandType.StoredProcedure, "NamesByName");
            // The @Name lookup below relies on this step having added the discovered @Name
            // parameter.
            database.DiscoverParameters(byName);
            foreach (DbParameter parameter in byName.Parameters)
            {
                Console.WriteLine("NamesByName parameter: {0} {1} {2}", parameter.ParameterName, parameter.DbType, parameter.Direction);
            }
            foreach (string name in args)
            {
                byName.Parameters["@Name"].Value = name;
                using (XmlReader reader = database.ExecuteXmlReader(byName))
                {
                    // MoveToContent moves the reader onto the first element, so ReadOuterXml
                    // returns that row's element.
                    reader.MoveToContent();
                    Console.WriteLine("NamesByName {0}: {1}", name, reader.ReadOuterXml());
                }
            }
        }
    }
}
