/*
 * Converts between object[,] and DataTable with every column typed as string and nulls stored as
 * DBNull. Unlike the converter in DataTableArrayConverter, ToArray2D here emits data rows only,
 * with no header row.
 */
using ExcelDna.Integration;
using Newtonsoft.Json;

namespace ExcelUDFs
{
    /// <summary>
    /// 类型辅助类，用于转换类型
    /// </summary>
    public static class DataTableExtensions
    {
        public static System.Data.DataTable ToDataTable(this object[,] data, bool useHeaders)
        {
            var dt = new System.Data.DataTable();
            int rowCount = data.GetLength(0);  // 获取行数
            int colCount = data.GetLength(1);  // 获取列数

            // 填充列名
            int index = useHeaders ? 1 : 0;  // 使用标题时从第二行开始
            for (int col = 0; col < colCount; col++)
            {
                // A null header cell falls back to its position name, so an empty cell in the
                // third column becomes Column3.
                string colName = useHeaders ? data[0, col]?.ToString() ?? $"Column{col + 1}" : $"Column{col + 1}";
                dt.Columns.Add(colName, typeof(string));  // 默认创建字符串类型的列
            }

            // 填充数据
            for (int row = index; row < rowCount; row++)
            {
                var dataRow = dt.NewRow();
                for (int col = 0; col < colCount; col++)
                {
                    // Null cells become DBNull.Value, and ToArray2D returns them as DBNull rather
                    // than null.
                    dataRow[col] = data[row, col] ?? System.DBNull.Value;  // 处理空值
                }
                dt.Rows.Add(dataRow);
            }

            return dt;
        }

        public static object[,] ToArray2D(this System.Data.DataTable table)
        {
            int rowCount = table.Rows.Count;
            int colCount = table.Columns.Count;
            var array = new object[rowCount, colCount];

            for (int row = 0; row < rowCount; row++)
            {
                for (int col = 0; col < colCount; col++)
                {
                    array[row, col] = table.Rows[row][col];
                }
            }

            return array;
        }
    }
}
