/*
 * Wraps one unpooled SQLite connection for reading and writing product records: callers open it
 * with Connect, may attach more database files, then pass query text that is appended to fixed SQL
 * keywords. Select runs a query and copies its rows into a DataTable through a custom loader,
 * which asks SQLite for each column's source table to rename repeated column names and to look up
 * a column type. SelectFirst and GetProduct build on Select. Insert, Update and Delete write
 * through the same connection, and the protected retry helpers wait minutes between attempts
 * before raising DatabaseException.
 */
using csem.Log;
using Microsoft.Data.Sqlite;
using Quanorix.API.Exceptions;
using Quanorix.API.Product;
using SQLitePCL;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading;

namespace Quanorix.API.Database
{
    public class DatabaseConnector
    {
        /// <summary>
        /// Shared by every method and null until Connect runs; Delete, Update and
        /// getLastInsertRowID do not check Connected, so they need Connect to have run first.
        /// </summary>
        protected SqliteConnection _connection;
        protected Logger _logger = new Logger("SQLiteDBConnector");

        public DatabaseConnector()
        {
            // Sets up the native SQLite provider before any connection is made; the raw sqlite3
            // call in the loader relies on it.
            SQLitePCL.Batteries.Init();
        }

        public bool Connected
        {
            // Both checks are needed: the field is null before Connect, and a closed connection
            // still leaves a non-null reference.
            get { return (_connection != null) && (_connection.State == System.Data.ConnectionState.Open); }
        }

        public void Connect(string dbFile)
        {
            // Not pooled: a pooled connection comes back with the databases attached to it before.
            _connection = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False");
            _connection.Open();
            // Commands created from this connection start with a 30-second timeout, which
            // TryAndRepeatSqlCommand subtracts from its wait.
            _connection.DefaultTimeout = 30;
        }

        public void Attach(string dbFile, string dbname)
        {
            // When not connected, the attach is skipped and the caller gets no error.
            if (this.Connected)
            {
                using SqliteCommand sqlcmd = _connection.CreateCommand();
                // The file path goes in as a parameter, but the schema name is concatenated, so
                // dbname must already be a valid SQLite name.
                sqlcmd.CommandText = "ATTACH @dbFile AS " + dbname;
                sqlcmd.Parameters.AddWithValue("@dbFile", dbFile ?? string.Empty);
                // ATTACH yields no rows; the reader is created to run the statement and is
                // disposed at once.
                sqlcmd.ExecuteReader(CommandBehavior.SingleResult).Dispose();
            }
        }

        /// <summary>
        /// Prepends SELECT to cmd, so callers pass the rest, e.g. "* FROM Products WHERE
        /// ProductID=3". Returns null when not connected, otherwise a table that may have zero
        /// rows.
        /// </summary>
        public DataTable Select(string cmd)
        {
            if (this.Connected)
            {
                using SqliteCommand sqlcmd = _connection.CreateCommand();
                sqlcmd.CommandText = "SELECT " + cmd;
                using SqliteDataReader rdr = sqlcmd.ExecuteReader(CommandBehavior.SingleResult);
                // Stays an empty table if the loader raises an access violation, so the caller
                // gets zero rows instead of an exception.
                DataTable dt = new DataTable();

                try
                {
                    dt = FastLoadDataTableFromSqliteDataReader(rdr);
                }
                catch (AccessViolationException aex)
                {
                    _logger.Error(aex);
                    // Continue execution
                }

                return dt;
            }

            return null;
        }

        /// <summary>
        /// Builds all columns first, then copies each row's values by position; the reader must not
        /// have been read yet.
        /// </summary>
        private DataTable FastLoadDataTableFromSqliteDataReader(SqliteDataReader reader)
        {
            DataTable oTable = new DataTable();
            List<string> columnNames = new List<string>();

            for (int i = 0; i < reader.FieldCount; i++)
            {
                DataColumn oCol = new DataColumn();
                string newColumnName;
                string oldColumnName = reader.GetName(i).ToString();
                // Asks SQLite which table the column came from; a computed column such as COUNT(*)
                // has none, and then the type lookup below is skipped.
                string tableName = SQLitePCL.raw.sqlite3_column_table_name(reader.Handle, i).utf8_to_string();
                // DataTable rejects duplicate names, so a repeated name gets its table prefixed:
                // in a join where two tables both have ID, the second from Products becomes
                // "Products.ID".
                if (columnNames.Contains(oldColumnName))
                {
                    newColumnName = tableName + "." + oldColumnName;
                }
                else
                {
                    newColumnName = oldColumnName;
                }
                oCol.ColumnName = newColumnName;
                columnNames.Add(newColumnName);
                if (!string.IsNullOrEmpty(tableName) && !string.IsNullOrEmpty(newColumnName))
                {
                    try
                    {
                        using (var command = _connection.CreateCommand())
                        {
                            // Reads from the source table with the original column name to learn
                            // the column's type; if this fails the column keeps DataColumn's
                            // default type, string.
                            command.CommandText = "select " + oldColumnName + " from " + tableName + " limit 1";
                            using var rd = command.ExecuteReader(CommandBehavior.SingleResult);
                            oCol.DataType = rd.GetFieldType(0);
                        }
                    }
                    catch (Exception e)
                    {
                        // The failure is only logged at debug level, so one unresolved type does
                        // not stop the load.
                        _logger.Debug(e.Source + "\n" + e.Message, "fastload");
                        _logger.Debug(string.Format("datacolumn.DataType: {0}", oCol.DataType), "fastload");
                        _logger.Debug("newColumnName: " + oldColumnName + ", ColmunName: " + newColumnName + ", tableName: " + tableName, "fastload");
                        _logger.Debug(e.StackTrace ?? "");
                        // Continue execution
                    }
                }

                oTable.Columns.Add(oCol);
            }

            while (reader.Read())
            {
                DataRow newDataRow = oTable.NewRow();
                for (int j = 0; j < oTable.Columns.Count; j++)
                {
                    // Assigning by index relies on the columns having been added in the reader's
                    // order.
                    newDataRow[j] = reader[j];
                }
                oTable.Rows.Add(newDataRow);
            }

            return oTable;
        }

        /// <summary>
        /// Returns null both when not connected and when the query matched no row.
        /// </summary>
        public DataRow SelectFirst(string cmd)
        {
            DataTable dt = this.Select(cmd);
            if (dt != null && dt.Rows.Count > 0)
            {
                return dt.Rows[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// cmd is the table name plus any WHERE clause; without one, every row of that table is
        /// deleted.
        /// </summary>
        public void Delete(string cmd)
        {
            DbCommand sqlCmd = _connection.CreateCommand();
            sqlCmd.CommandText = "DELETE FROM " + cmd;
            sqlCmd.ExecuteNonQuery();
        }

        public Product.Product GetProduct(int id)
        {
            Product.Product prod = null;

            try
            { 
                // When not connected Select returns null, and the exception from reading Rows is
                // caught below, so the method returns null.
                DataTable dtProd = this.Select(string.Format("* FROM Products WHERE ProductID={0}", id));
                // Only an exact single match builds a product; zero rows leave prod null.
                if (dtProd.Rows.Count == 1)
                {
                    DataRow row = dtProd.Rows[0];
                    // Name is cast directly, so a NULL name throws and is logged, while the file
                    // columns go through Convert.ToString, which turns DBNull into an empty
                    // string.
                    prod = Product.Product.CreateFromDB(
                        Convert.ToInt32(row["ProductID"]),
                        (string)row["Name"],
                        Convert.ToString(row["ProductFile"])
                        , Convert.ToString(row["LimitFile"]),
                        Convert.ToString(row["MemoryFile"]));
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }

            return prod;
        }

        protected int getLastInsertRowID()
        {
            // Must run on the same connection right after the INSERT, since last_insert_rowid is
            // tracked per connection.
            DbCommand sqlcmd = _connection.CreateCommand();
            sqlcmd.CommandText = "SELECT last_insert_rowid()";

            return Convert.ToInt32(sqlcmd.ExecuteScalar());
        }

        /// <summary>
        /// Falls back to defaultValue for a missing column, a NULL value or a failed conversion;
        /// e.g. with default 0, a text "42" gives 42 and "abc" gives 0.
        /// </summary>
        public static T GetRowValue<T>(DataRow row, string fieldname, T defaultValue)
        {
            if (row.Table.Columns.Contains(fieldname) == false)
                return defaultValue;
            if (row[fieldname] is DBNull)
                return defaultValue;
            try
            {
                return (T)Convert.ChangeType(row[fieldname], typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public enum ProductSpecificFileEnum
        {
            ProductFile = 0,
            MemoryFile = 1,
            LimitFile = 2
        }

        public int Insert(Product.Product prod)
        {
            if (this.Connected)
            {
                // Only Name and ProductFile are written, so LimitFile and MemoryFile keep the
                // table's defaults until Update sets them. Returns last_insert_rowid, or 0 when
                // not connected.
                SqliteCommand sqlcmd = _connection.CreateCommand();
                sqlcmd.CommandText = "INSERT INTO Products (Name, ProductFile) VALUES (@name, @productFile)";
                // Null strings are stored as empty strings, not NULL.
                sqlcmd.Parameters.AddWithValue("@name", prod.Name ?? string.Empty);
                sqlcmd.Parameters.AddWithValue("@productFile", prod.ProductFile ?? string.Empty);
                sqlcmd.ExecuteNonQuery();

                return this.getLastInsertRowID();
            }
            return 0;
        }

        public void Update(Product.Product prod)
        {
            if (prod == null)
            {
                return;
            }

            SqliteCommand sqlcmd = _connection.CreateCommand();
            // Rewrites all four text columns of the row whose ProductID matches; no row changes
            // when the ID is absent.
            sqlcmd.CommandText = "UPDATE Products SET Name=@name, ProductFile=@productFile, LimitFile=@limitFile, MemoryFile=@memoryFile WHERE ProductID=@id";
            sqlcmd.Parameters.AddWithValue("@name", prod.Name ?? string.Empty);
            sqlcmd.Parameters.AddWithValue("@productFile", prod.ProductFile ?? string.Empty);
            sqlcmd.Parameters.AddWithValue("@limitFile", prod.LimitFile ?? string.Empty);
            sqlcmd.Parameters.AddWithValue("@memoryFile", prod.MemoryFile ?? string.Empty);
            sqlcmd.Parameters.AddWithValue("@id", prod.ID);
            sqlcmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns dbFile unchanged; if it does not exist, a template with the same file name in
        /// the relative Database folder is copied there first, e.g. data/prod.db is copied from
        /// Database/prod.db under the current directory.
        /// </summary>
        public static string CheckOrCreateDatabase(string dbFile)
        {
            if (!File.Exists(dbFile))
            {
                //Path to the empty database that is copied when the target database does not exist.
                string emptyDatabase = Path.Combine("Database", Path.GetFileName(dbFile));
               
                if (File.Exists(emptyDatabase))
                {
                    File.Copy(emptyDatabase, dbFile);
                }
                else
                {
                    throw new Exception("Database not found at target location nor as empty database to copy it.");
                }
            }
            return dbFile;
        }

        /// <summary>
        /// Checks that the directory exists, sleeping 1, 2, 3 ... minutes after each failed check,
        /// and throws DatabaseException when the last trial still fails; it returns as soon as the
        /// directory is found. With nbrOfTrials zero or less nothing is checked.
        /// </summary>
        protected void TroubleShootDbConnection(string dbPath, int nbrOfTrials = 10)
        {
            for(int iRetry = 1; iRetry <= nbrOfTrials; iRetry++)
            {
                if (!Directory.Exists(dbPath))
                {
                    if (iRetry < nbrOfTrials)
                    {
                        _logger.Error(string.Format("The path to the NAS seems to be broken. Retry to connect in {0} minute(s).", iRetry), LogItemCategory.Database);
                        //Sleep for iRetry minutes
                        Thread.Sleep(iRetry * 60000);
                    }
                    else
                    {
                        // Adds up the waits slept so far. For example, iRetry=10 gives 45, the
                        // 1 to 9 minutes slept before it.
                        _logger.Error(string.Format("The path to the NAS is broken and could not be restored after {0} minutes. The test database can not be reached.", (iRetry - 1) * iRetry / 2), LogItemCategory.Database);
                        throw new DatabaseException("The connection with the NAS seems to be broken. The test database can not be reached.");
                    }
                }
                else
                {
                    _logger.Info("The path to the NAS is restored.", LogItemCategory.Database);
                    //Quit the loop as soon as the path is accessible again.
                    break;
                }
            }
        }

        /// <summary>Executes the sql command, retrying with increasing delays when it fails.</summary>
        /// <param name="sqlcmd">Sql command to execute.</param>
        /// <param name="nbrOfTrials">Nbr of tentatives if the sql command does not work the first time.</param>
        protected void TryAndRepeatSqlCommand(SqliteCommand sqlcmd, int nbrOfTrials)
        {
            // Only SqliteException leads to a retry; any other exception leaves the method at
            // once.
            for (int iRetry = 1; iRetry <= nbrOfTrials; iRetry++)
            {
                try
                {
                    sqlcmd.ExecuteNonQuery();
                }
                catch (SqliteException se)
                {
                    if (iRetry < nbrOfTrials)
                    {
                        _logger.Error(string.Format("An error occurred when accessing the test database. Retry in {0} minutes.", iRetry), LogItemCategory.Database);
                        if (iRetry == 1)
                        {
                            // The command text is logged once, on the first failure.
                            _logger.Error("Command: " + sqlcmd.CommandText, LogItemCategory.Database);
                        }
                        //Sleep for iRetry minutes 
                        Thread.Sleep(iRetry * 60000 - sqlcmd.CommandTimeout * 1000);
                    }
                    else
                    {
                        _logger.Error(string.Format("Issue when accessing the test database. Operation aborted."), LogItemCategory.Database);
                        throw new DatabaseException("Issue when accessing the database.", se);
                    }
                    // A failed attempt goes on to the next trial; reaching break below means the
                    // command succeeded.
                    continue;
                }
                break;
            }
        }
    }
}
