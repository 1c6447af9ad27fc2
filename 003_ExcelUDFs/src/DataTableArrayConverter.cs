/*
 * Converts between DataTable and object[,] in both directions, the grid shape Excel-DNA functions
 * exchange with worksheet ranges. ToArray2D reserves row 0 for column names and fills the data
 * rows in parallel, and ToDataTable reverses that, optionally reading the names from the first
 * array row. The two methods share no state.
 */
using System;
using System.Data;
using ExcelDna.Integration;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 用來將 DataTable 與二維數組相互轉換的類。
/// 註：Excel 輸出應統一使用 object[,] 類型，否則可能會出現型別錯誤。
/// </summary>
public static class DataTableArrayConverter
{
    /// <summary>
    /// 將 DataTable 轉換為二維數組，第一行為欄位名稱。
    /// 支援並行處理以提升性能。
    /// </summary>
    /// <param name="dataTable">輸入的 DataTable</param>
    /// <returns>輸出的二維數組</returns>
    public static object[,] ToArray2D(this DataTable dataTable)
    {
        // For a table of 3 rows and 2 columns the result is 4 by 2, and data row r lands at result
        // row r + 1; an empty table still yields the single header row.
        int rowCount = dataTable.Rows.Count;
        int colCount = dataTable.Columns.Count;

        // 創建一個比資料行數多 1 行的數組，用於存放欄位名稱
        object[,] result = new object[rowCount + 1, colCount];

        // 第一行填入欄位名稱（Header）
        for (int col = 0; col < colCount; col++)
        {
            result[0, col] = dataTable.Columns[col].ColumnName;
        }



        // 使用 ThreadLocal 提升並行效能，每個執行緒使用自己獨立的 buffer
        var localBuffer = new ThreadLocal<object[]>(() => new object[colCount]);
        // Each iteration writes only its own result row, so the parallel loop needs no lock on
        // result. A thread reuses its buffer for every row it handles, and the buffers are
        // disposed only after Parallel.For has returned.
        try
        {
            Parallel.For(0, rowCount, row =>
            {
                // 從 ThreadLocal 中獲取 buffer
                var buffer = localBuffer.Value;
                Array.Copy(dataTable.Rows[row].ItemArray, buffer, colCount); // 使用預分配陣列

                for (int col = 0; col < colCount; col++)
                {
                    result[row + 1, col] = buffer[col];
                }
            });
        }
        finally
        {
            // 確保釋放 ThreadLocal
            localBuffer.Dispose();
        }

        return result;
    }



    /// <summary>
    /// 將 object[,] 二維數組轉換為 DataTable。
    /// 支援可選的標題行讀取。
    /// </summary>
    /// <param name="array">要轉換的二維數組</param>
    /// <param name="useHeaders">是否使用第一行作為標題（預設 true）</param>
    /// <returns>轉換後的 DataTable</returns>
    public static DataTable ToDataTable(this object[,] array, bool useHeaders = true)
    {
        DataTable dataTable = new DataTable();

        // 獲取數組的行和列數
        int rowCount = array.GetLength(0);
        int colCount = array.GetLength(1);

        // With headers, array row 0 becomes column names through ToString and is not added as
        // data, so a 3-row array yields 2 rows. Without headers every array row is data and the
        // columns are named Column1, Column2 and so on.
        if (useHeaders)
        {
            // 首行作為欄位名稱
            for (int col = 0; col < colCount; col++)
            {
                dataTable.Columns.Add(array[0, col].ToString());
            }

            // 從第二行開始填入數據
            for (int row = 1; row < rowCount; row++)
            {
                DataRow dataRow = dataTable.NewRow();
                for (int col = 0; col < colCount; col++)
                {
                    dataRow[col] = array[row, col];
                }

                dataTable.Rows.Add(dataRow);
            }
        }
        else
        {
            // 沒有標題，默認生成 Column1, Column2，...
            for (int col = 0; col < colCount; col++)
            {
                dataTable.Columns.Add($"Column{col + 1}");
            }

            for (int row = 0; row < rowCount; row++)
            {
                DataRow dataRow = dataTable.NewRow();
                for (int col = 0; col < colCount; col++)
                {
                    dataRow[col] = array[row, col];
                }

                dataTable.Rows.Add(dataRow);
            }
        }

        return dataTable;
    }
}
