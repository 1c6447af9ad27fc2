using System;
using System.Collections.Concurrent;
using System.Data.OleDb;
using System.IO;
using ExcelDna.Integration;
using MiniExcelLibs;

/// <summary>
/// 提供 Excel 和 CSV 文件数据读取的函数集合。
/// </summary>
public static class FileReader
{
    #region "ADO.NET方式读取"
    /// <summary>
    /// 使用 ADO.NET 读取 Excel 和 CSV 文件或文件夹。
    /// </summary>
    /// <param name="path">文件或文件夹路径</param>
    /// <param name="sheetName">要读取的 Sheet 名，默认读取第一个 Sheet</param>
    /// <returns>Excel 格式的二维数组</returns>
    [ExcelFunction(Description = "高效读取Excel或CSV文件或文件夹，支持指定Sheet或使用默认 (通过ADO读取)")]
    public static object[,] 读取_ADO文件或文件夹(
        [ExcelArgument(Description = "文件或文件夹路径")] string path,
        [ExcelArgument(Description = "要读取的Sheet名，默认读取第一个Sheet")] string sheetName = null)
    {
        // Any failure comes back as a 1 × 1 array holding the message, so the cell shows text
        // rather than an Excel error.
        try
        {
            if (Directory.Exists(path)) // 如果是文件夹
            {
                // In a folder, .csv files go through the CSV reader, not OLE DB.
                return FileHelper.ProcessFolder(path, sheetName, ReadADOFile);
            }
            else if (File.Exists(path)) // 如果是文件
            {
                return ReadADOFile(path, sheetName);
            }
            else
            {
                // This is thrown only so that the catch below turns it into the message array.
                throw new Exception("无效的路径。既不是文件也不是文件夹。");
            }
        }
        catch (Exception ex)
        {
            return new object[,] { { "读取文件或文件夹时出错: " + ex.Message } };
        }
    }

    /// <summary>
    /// 使用 SQL 查询读取 Excel 文件内容
    /// </summary>
    /// <param name="filePath">Excel 文件路径</param>
    /// <param name="sheetName">Sheet 名，默认为第一个 Sheet</param>
    /// <param name="sqlQuery">SQL 查询语句，默认为 SELECT *</param>
    /// <returns>Excel 格式的二维数组</returns>
    [ExcelFunction(Description = "通过SQL查询读取Excel文件的数据，支持指定Sheet (通过ADO读取)")]
    public static object[,] 读取_ADO通过SQL查询Excel(
        [ExcelArgument(Description = "Excel文件路径")] string filePath,
        [ExcelArgument(Description = "要读取的Sheet名，默认读取第一个Sheet")] string sheetName = null,
        [ExcelArgument(Description = "SQL查询语句，默认为SELECT *")] string sqlQuery = "SELECT *")
    {
        try
        {
            // QueryExcelViaADO takes sqlQuery before sheetName, the reverse of this function's own
            // parameter order.
            return FileHelper.QueryExcelViaADO(filePath, sqlQuery, sheetName);
        }
        catch (Exception ex)
        {
            return new object[,] { { "通过SQL查询时出错: " + ex.Message } };
        }
    }

    /// <summary>
    /// 读取文件并返回二维数组（ADO 实现）
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <param name="sheetName">Sheet 名</param>
    /// <returns>Excel 格式的二维数组</returns>
    private static object[,] ReadADOFile(string filePath, string sheetName = null)
    {
        // CSV files ignore sheetName and always use their first line as headers.
        if (filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return FileHelper.ReadCsvToArray(filePath);
        }
        else
        {
            return FileHelper.ReadExcelToArrayViaADO(filePath, sheetName);
        }
    }
    #endregion"ADO.NET方式读取"

    #region "MiniExcel方式读取"
    /// <summary>
    /// 使用 MiniExcel 读取 Excel 和 CSV 文件或文件夹。
    /// </summary>
    /// <param name="path">文件或文件夹路径</param>
    /// <param name="sheetName">要读取的 Sheet 名，默认读取第一个 Sheet</param>
    /// <returns>Excel 格式的二维数组</returns>
    [ExcelFunction(Description = "高效读取Excel或CSV文件或文件夹，支持指定Sheet或使用默认 (通过MiniExcel读取)")]
    public static object[,] 读取_MiniExcel文件或文件夹(
        [ExcelArgument(Description = "文件或文件夹路径")] string path,
        [ExcelArgument(Description = "要读取的Sheet名，默认读取第一个Sheet")] string sheetName = null)
    {
        try
        {
            if (Directory.Exists(path)) // 如果是文件夹
            {
                // Folder reading has the same rules as the ADO version: top level only, results
                // merged in file order, CSVs read by the CSV reader.
                return FileHelper.ProcessFolder(path, sheetName, ReadMiniExcelFile);
            }
            else if (File.Exists(path)) // 如果是文件
            {
                return ReadMiniExcelFile(path, sheetName);
            }
            else
            {
                throw new Exception("无效的路径。既不是文件也不是文件夹。");
            }
        }
        catch (Exception ex)
        {
            return new object[,] { { "读取文件或文件夹时出错: " + ex.Message } };
        }
    }

    /// <summary>
    /// 读取文件并返回二维数组（MiniExcel 实现）
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <param name="sheetName">Sheet 名</param>
    /// <returns>Excel 格式的二维数组</returns>
    private static object[,] ReadMiniExcelFile(string filePath, string sheetName = null)
    {
        // CSVs take the same path as in the ADO version, so both functions give the same CSV
        // result.
        if (filePath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
        {
            return FileHelper.ReadCsvToArray(filePath); // 读取 CSV 文件
        }
        else
        {
            return FileHelper.ReadExcelToArrayViaMiniExcel(filePath, sheetName); // 读取 Excel 文件
        }
    }
    #endregion"MiniExcel方式读取"

}
