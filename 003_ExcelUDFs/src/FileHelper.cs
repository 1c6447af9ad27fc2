using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.VisualBasic.FileIO;
using MiniExcelLibs;
using ExcelDna.Integration;

/// <summary>
/// 一個更簡單、更靜態、更通用的輔助方法類，用於批量文件處理。
/// </summary>
public static class FileHelper
{
    #region "通用文件夹处理"
    /// <summary>
    /// 通用文件夹处理方法
    /// </summary>
    /// <param name="folderPath">文件夹路径</param>
    /// <param name="sheetName">Sheet 名称，默认为 null</param>
    /// <param name="readFileFunc">文件读取方法</param>
    /// <returns>Excel 格式的二维数组</returns>
    public static object[,] ProcessFolder(string folderPath, string sheetName, Func<string, string, object[,]> readFileFunc)
    {
        // 获取文件夹中的所有Excel和CSV文件
        var files = Directory.GetFiles(folderPath, "*.*")
            .Where(f => f.EndsWith(".xls", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ||
                        f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Indexing by file position lets the parallel reads fill slots in the order
        // Directory.GetFiles returned the files. Only the top folder is scanned.
        object[][,] dataList = new object[files.Count][,];

        // 并行读取文件，结果按文件顺序存放
        Parallel.For(0, files.Count, i =>
        {
            // If any reader throws, Parallel.For raises an AggregateException and nothing is
            // merged.
            dataList[i] = readFileFunc(files[i], sheetName);
        });

        // 合并所有文件的数据
        return MergeArrays(dataList);
    }
    #endregion"通用文件夹处理"


    /// <summary>
    /// 使用 SQL 查询读取 Excel 文件的数据
    /// </summary>
    /// <param name="filePath">Excel 文件路径</param>
    /// <param name="sqlQuery">SQL 查询语句，默认为 "SELECT *" 查询所有数据</param>
    /// <param name="sheetName">要查询的 Sheet 名，默认为 null</param>
    /// <returns>Excel 格式的二维数组</returns>
    public static object[,] QueryExcelViaADO(string filePath, string sqlQuery, string sheetName)
    {
        // 调用 ADO 方式读取 Excel
        return ReadExcelToArrayViaADO(filePath, sheetName, sqlQuery);
    }


    /// <summary>
    /// 读取 CSV 文件并将其转换为二维数组（Excel 格式）
    /// </summary>
    /// <param name="csvFilePath">CSV 文件路径</param>
    /// <returns>Excel 格式的二维数组</returns>
    public static object[,] ReadCsvToArray(string csvFilePath)
    {
        // 读取 CSV 文件并转换为 DataTable
        DataTable dataTable = new DataTable();

        using (StreamReader sr = new StreamReader(csvFilePath))
        {
            // The first line fixes the column names and the column count. For an empty file
            // ReadLine returns null, which StringReader rejects.
            string[] headers = SplitCsvLine(sr.ReadLine());
            foreach (var header in headers)
            {
                // Duplicate header names make Columns.Add throw DuplicateNameException.
                dataTable.Columns.Add(header.Trim());
            }

            while (!sr.EndOfStream)
            {
                string[] fields = SplitCsvLine(sr.ReadLine());
                DataRow dr = dataTable.NewRow();
                // Fields beyond the header count are dropped, and missing trailing fields stay
                // DBNull. All values are stored as strings.
                for (int i = 0; i < headers.Length && i < fields.Length; i++)
                {
                    dr[i] = fields[i].Trim();
                }

                dataTable.Rows.Add(dr);
            }
        }

        return dataTable.ToArray2D(); // 转换为 Excel 格式的二维数组
    }

    /// <summary>
    /// 拆分一行 CSV：引号内的逗号不拆开，字段两边的引号去掉
    /// </summary>
    /// <param name="line">CSV 的一行</param>
    /// <returns>各字段</returns>
    private static string[] SplitCsvLine(string line)
    {
        // Each line is parsed on its own, so a quoted field cannot span a line break.
        using (var parser = new TextFieldParser(new StringReader(line)) { HasFieldsEnclosedInQuotes = true })
        {
            parser.SetDelimiters(",");
            // A blank line still becomes a row, with "" in the first column.
            return parser.ReadFields() ?? new[] { "" }; // 空行没有字段
        }
    }

    /// <summary>
    /// 使用 ADO.NET 读取 Excel 文件并将其转换为二维数组（Excel 格式）
    /// </summary>
    /// <param name="excelFilePath">Excel 文件路径</param>
    /// <param name="sheetName">Sheet 名，默认为 null</param>
    /// <returns>Excel 格式的二维数组</returns>
    public static object[,] ReadExcelToArrayViaADO(string excelFilePath, string sheetName = null, string sqlQuery = "SELECT *")
    {
        // 使用 ADO.NET 读取 Excel 文件并转换为 DataTable；旧版 .xls 用 Excel 8.0，.xlsx 用 Excel 12.0 Xml
        bool isXls = excelFilePath.EndsWith(".xls", StringComparison.OrdinalIgnoreCase);
        // HDR=YES takes the first sheet row as column names. IMEX=1 reads mixed-type columns as
        // text.
        using (OleDbConnection conn = new OleDbConnection($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={excelFilePath};Extended Properties=\"{(isXls ? "Excel 8.0" : "Excel 12.0 Xml")};HDR=YES;IMEX=1\";"))
        {
            conn.Open();
            // 架构表按表名排序（含命名区域），不是工作表的顺序；.xlsx 的第一个工作表由 MiniExcel 按工作簿顺序给出
            if (string.IsNullOrEmpty(sheetName)) sheetName = isXls ? conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null).Rows[0]["TABLE_NAME"].ToString() : MiniExcel.GetSheetNames(excelFilePath)[0] + "$";

            // sqlQuery must be everything before FROM, e.g. "SELECT A, B" becomes "SELECT A, B
            // FROM [Sheet1$]". A sheet's OLE DB table name ends in "$".
            OleDbDataAdapter dataAdapter = new OleDbDataAdapter($"{sqlQuery} FROM [{sheetName}]", conn);


            DataTable dataTable = new DataTable();
            dataAdapter.Fill(dataTable);

            return dataTable.ToArray2D(); // 转换为 Excel 格式的二维数组
        }
    }

    /// <summary>
    /// 使用 MiniExcel 库高效读取 Excel 文件
    /// </summary>
    /// <param name="excelFilePath">Excel 文件路径</param>
    /// <param name="sheetName">Sheet 名，默认为 null</param>
    /// <returns>Excel 格式的二维数组</returns>
    public static object[,] ReadExcelToArrayViaMiniExcel(string excelFilePath, string sheetName = null)
    {
        // 使用 MiniExcel 进行高效读取
        var dataTable = MiniExcel.QueryAsDataTable(excelFilePath, sheetName: sheetName);

        return dataTable.ToArray2D(); // 转换为 Excel 格式的二维数组
    }

    /// <summary>
    /// 合并多个二维数组（Excel 格式）
    /// </summary>
    /// <param name="dataList">多个二维数组</param>
    /// <returns>合并后的二维数组</returns>
    public static object[,] MergeArrays(IEnumerable<object[,]> dataList)
    {
        // 合并所有 object[,] 数据到一个大数组中
        int totalRows = dataList.Sum(arr => arr.GetLength(0));
        // The width is that of the widest input, and narrower inputs leave trailing cells null.
        // Each input's header row is copied too, so two files of header plus 3 rows give 8 rows,
        // with headers at rows 0 and 4. An empty folder makes Max throw InvalidOperationException.
        int totalCols = dataList.Max(arr => arr.GetLength(1));

        object[,] mergedArray = new object[totalRows, totalCols];
        int rowIndex = 0;

        foreach (var data in dataList)
        {
            for (int i = 0; i < data.GetLength(0); i++)
            {
                for (int j = 0; j < data.GetLength(1); j++)
                {
                    mergedArray[rowIndex, j] = data[i, j];
                }
                rowIndex++;
            }
        }

        return mergedArray;
    }
}
