// Stand-in for the maker's ILVSLib Datastore and ILVSLib.Datastores' SQL Server datastore. SQL Server
// can't be had here: each datastore is one SQLite file, reached through Mono.Data.Sqlite, and the
// T-SQL that src/ sends is rewritten only where SQLite reads it otherwise (design.md).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace ILVSLib
{
    public abstract class Datastore
    {
        private static readonly string[][] TSqlRewrites =
        {
            new[] { @"\bIsNull\(", "ifnull(" },
            new[] { @"\bDatediff\(\s*(\w+)\s*,", "Datediff('$1'," },
            new[] { @"('(?:[^']|'')*')\s*\+", "$1 ||" },
            new[] { @"cast\(cast\(0 as binary\) as uniqueidentifier\)", "'" + Guid.Empty + "'" },
            new[] { @"\[dbo\]\.", "" },
            new[] { @"ALTER\s+TABLE\s+(\S+)\s+ADD\s+CONSTRAINT\s+(\S+)\s+(?:PRIMARY\s+KEY|UNIQUE)\s*(\(.*\))",
                    "CREATE UNIQUE INDEX $2 ON $1 $3" },
        };

        private readonly SqliteConnection m_Connection;
        private HashSet<string> m_SchemaTables;

        static Datastore()
        {
            foreach (Type function in new[] { typeof(GetDate), typeof(NewId), typeof(CharIndex), typeof(DateDiff) })
                SqliteFunction.RegisterFunction(function);
        }

        protected Datastore(string conStr)
        {
            m_Connection = new SqliteConnection(conStr);
            m_Connection.Open();
        }

        public bool TableExists(string tableName)
        {
            if (m_SchemaTables == null)
                m_SchemaTables = new HashSet<string>(CreateAndLoadDatatable("tables", "Select name From sqlite_master Where type = 'table'")
                    .Rows.Cast<DataRow>().Select(dr => dr["name"].ToString()), StringComparer.OrdinalIgnoreCase);
            return m_SchemaTables.Contains(tableName);
        }

        public void ClearSchemaTables()
        {
            m_SchemaTables = null;
        }

        /// <summary>prmNames: the parameters' names, ';' between them, prmValues their values in turn.</summary>
        public void ExecScript(string cmdTxt, object txn = null, string prmNames = "", object[] prmValues = null)
        {
            using (SqliteCommand cmd = Command(cmdTxt, txn, prmNames, prmValues)) cmd.ExecuteNonQuery();
        }

        public void ExecMultipleScripts(string script, object txn)
        {
            foreach (string batch in Batches(script, "GO").Where(b => b.Trim() != ""))
                ExecScript(batch, txn);
        }

        public DataTable CreateAndLoadDatatable(string tableName, string cmdTxt, object txn = null, string prmNames = "", object[] prmValues = null)
        {
            DataTable dt = new DataTable(tableName);
            using (SqliteDataAdapter da = new SqliteDataAdapter(Command(cmdTxt, txn, prmNames, prmValues))) da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// The commands that write the table's added, modified and deleted rows to tableName, rows found by
        /// keyFields (';' between names). The callers pass no further options.
        /// </summary>
        public DbDataAdapter GetCommands(DataTable table, string tableName, string keyFields, params string[] options)
        {
            string[] columns = table.Columns.Cast<DataColumn>().Select(dc => dc.ColumnName).ToArray();
            string[] keys = keyFields.Split(';');
            string where = " Where " + String.Join(" and ", keys.Select(k => String.Format("[{0}] = @Original_{0}", k)));
            SqliteDataAdapter da = new SqliteDataAdapter
            {
                InsertCommand = Command(String.Format("Insert Into [{0}] ([{1}]) Values (@{2})", tableName,
                    String.Join("],[", columns), String.Join(",@", columns)), null, "", null),
                UpdateCommand = Command(String.Format("Update [{0}] Set {1}", tableName,
                    String.Join(",", columns.Select(c => String.Format("[{0}] = @{0}", c)))) + where, null, "", null),
                DeleteCommand = Command(String.Format("Delete From [{0}]", tableName) + where, null, "", null),
            };
            foreach (string column in columns)
            {
                da.InsertCommand.Parameters.Add(new SqliteParameter("@" + column) { SourceColumn = column });
                da.UpdateCommand.Parameters.Add(new SqliteParameter("@" + column) { SourceColumn = column });
            }
            foreach (string key in keys)
            {
                da.UpdateCommand.Parameters.Add(new SqliteParameter("@Original_" + key) { SourceColumn = key, SourceVersion = DataRowVersion.Original });
                da.DeleteCommand.Parameters.Add(new SqliteParameter("@Original_" + key) { SourceColumn = key, SourceVersion = DataRowVersion.Original });
            }
            return da;
        }

        public void UpdateDB(DataTable table, string tableName, DbDataAdapter commands, object txn)
        {
            foreach (DbCommand cmd in new[] { commands.InsertCommand, commands.UpdateCommand, commands.DeleteCommand })
                cmd.Transaction = (DbTransaction)txn;
            commands.Update(table);
        }

        /// <summary>The batch of the script whose text, whitespace removed, starts with startKey; batches end at endKey lines.</summary>
        public string GetScriptPart(string script, string startKey, string endKey)
        {
            return Batches(script, endKey).FirstOrDefault(b => Regex.Replace(b, @"\s", "").StartsWith(startKey, StringComparison.OrdinalIgnoreCase)) ?? "";
        }

        private static string[] Batches(string script, string endKey)
        {
            return Regex.Split(script, @"^\s*" + Regex.Escape(endKey) + @"\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        private SqliteCommand Command(string cmdTxt, object txn, string prmNames, object[] prmValues)
        {
            SqliteCommand cmd = new SqliteCommand(TSqlRewrites.Aggregate(cmdTxt, (sql, rewrite) =>
                Regex.Replace(sql, rewrite[0], rewrite[1], RegexOptions.IgnoreCase | RegexOptions.Singleline)), m_Connection, (SqliteTransaction)txn);
            string[] names = prmNames.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < names.Length; i++)
                cmd.Parameters.AddWithValue(names[i], prmValues[i]);
            return cmd;
        }

        [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDate : SqliteFunction
        {
            /// <summary>
            /// GETDATE gives text to the second here, unlike SQL Server, which returns a datetime
            /// value with fractional seconds.
            /// </summary>
            public override object Invoke(object[] args) { return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
        }

        [SqliteFunction(Name = "NEWID", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class NewId : SqliteFunction
        {
            /// <summary>
            /// NEWID gives the GUID as text here, unlike SQL Server, which returns a
            /// uniqueidentifier value.
            /// </summary>
            public override object Invoke(object[] args) { return Guid.NewGuid().ToString(); }
        }

        [SqliteFunction(Name = "charindex", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class CharIndex : SqliteFunction
        {
            /// <summary>
            /// The match is ordinal and so case-sensitive here, while in SQL Server CHARINDEX
            /// compares by the collation in force.
            /// </summary>
            public override object Invoke(object[] args) { return Convert.ToString(args[1]).IndexOf(Convert.ToString(args[0]), StringComparison.Ordinal) + 1; }
        }

        /// <summary>Datediff(unit, from, to) in days, the one unit the given SQL asks for; a date of 0 is 1900-01-01.</summary>
        [SqliteFunction(Name = "Datediff", Arguments = 3, FuncType = FunctionType.Scalar)]
        private class DateDiff : SqliteFunction
        {
            /// <summary>
            /// The unit in args[0] is ignored, so month, for instance, still yields days here,
            /// unlike SQL Server's DATEDIFF, which counts boundaries of the unit it is given.
            /// </summary>
            public override object Invoke(object[] args) { return (ToDate(args[2]).Date - ToDate(args[1]).Date).Days; }

            private static DateTime ToDate(object value)
            {
                return value is string text ? DateTime.Parse(text, CultureInfo.InvariantCulture) : new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(value));
            }
        }
    }
}

namespace ILVSLib.Datastores
{
    public enum ConnectionType { DBConnection }

    public class SQLServerDatastore : Datastore
    {
        public SQLServerDatastore(string conStr) : base(conStr) { }

        /// <summary>The spec's database file; GUIDs are kept as text.</summary>
        public static string PrepareConnectionString(HostServices.DatastoreSpec spec)
        {
            return String.Format("Data Source={0};BinaryGUID=False", spec.DatabaseFile);
        }
    }
}
