// 替身：代替 Microsoft ACE OLE DB 12.0 提供程序与 System.Data.OleDb（只在 Windows 上可用）；只含 FileHelper 用到的成员。
// 工作簿用 MiniExcel 读取（首行为列名，即 HDR=YES），每个工作表按 ACE 的命名（Sheet1$）载入内存中的 SQLite 数据库，查询在那里执行。
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Microsoft.Data.Sqlite;
using MiniExcelLibs;

namespace System.Data.OleDb
{
    /// <summary>
    /// 架构表的种类。
    /// </summary>
    public static class OleDbSchemaGuid
    {
        /// <summary>
        /// The real OleDbSchemaGuid.Tables is a fixed GUID; this stub makes a new one on each run,
        /// and GetOleDbSchemaTable ignores it anyway.
        /// </summary>
        public static readonly Guid Tables = Guid.NewGuid();
    }

    /// <summary>
    /// 到一个工作簿的连接：打开时把每个工作表载入内存中的 SQLite 数据库。
    /// </summary>
    public class OleDbConnection : IDisposable
    {
        private readonly string excelFilePath;
        private string[] tableNames;
        internal readonly SqliteConnection Database = new SqliteConnection("Data Source=:memory:");

        public OleDbConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            excelFilePath = builder["Data Source"].ToString();
        }

        public void Open()
        {
            var sheetNames = MiniExcel.GetSheetNames(excelFilePath);
            // 同 ACE：架构表按表名排序，而不是按工作表在工作簿中的顺序
            tableNames = sheetNames.Select(sheetName => sheetName + "$").OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
            Database.Open();
            foreach (var sheetName in sheetNames)
            {
                var sheet = MiniExcel.QueryAsDataTable(excelFilePath, useHeaderRow: true, sheetName: sheetName);
                var columns = sheet.Columns.Cast<DataColumn>().Select(c => Quote(c.ColumnName)).ToArray();

                using (var create = Database.CreateCommand())
                {
                    create.CommandText = $"CREATE TABLE {Quote(sheetName + "$")} ({string.Join(", ", columns)})";
                    create.ExecuteNonQuery();
                }

                // 一条带参数的 INSERT，逐行换上参数值
                using (var insert = Database.CreateCommand())
                {
                    insert.CommandText = $"INSERT INTO {Quote(sheetName + "$")} VALUES ({string.Join(", ", columns.Select((_, i) => "$p" + i))})";
                    for (int i = 0; i < columns.Length; i++)
                    {
                        insert.Parameters.Add(new SqliteParameter { ParameterName = "$p" + i });
                    }
                    foreach (DataRow row in sheet.Rows)
                    {
                        for (int i = 0; i < columns.Length; i++)
                        {
                            insert.Parameters[i].Value = row[i];
                        }
                        insert.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Unlike OleDb, which returns catalog, schema and type columns and applies the
        /// restrictions, this stub ignores both arguments and lists only TABLE_NAME for every
        /// sheet.
        /// </summary>
        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            var table = new DataTable();
            table.Columns.Add("TABLE_NAME");
            foreach (var tableName in tableNames)
            {
                table.Rows.Add(tableName);
            }
            return table;
        }

        public void Dispose()
        {
            Database.Dispose();
        }

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// 在连接的数据库上执行查询，并把结果填入 DataTable。
    /// </summary>
    public class OleDbDataAdapter
    {
        private readonly string selectCommandText;
        private readonly OleDbConnection connection;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
        {
            this.selectCommandText = selectCommandText;
            this.connection = connection;
        }

        public int Fill(DataTable dataTable)
        {
            using (var command = connection.Database.CreateCommand())
            {
                command.CommandText = selectCommandText;
                using (var reader = command.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Every column is added as object, whereas the real adapter gives columns
                        // the provider's data types.
                        dataTable.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    int count = 0;
                    while (reader.Read())
                    {
                        var values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        dataTable.Rows.Add(values);
                        count++;
                    }
                    return count;
                }
            }
        }
    }
}
