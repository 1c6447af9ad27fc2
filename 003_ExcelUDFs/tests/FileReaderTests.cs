/*
 * xUnit tests for the ADO and MiniExcel readers in FileReader and for FileHelper.MergeArrays. Each
 * test writes its CSV or xlsx input into a fresh temporary folder that Dispose deletes. Results
 * are compared as sorted row strings, so the order in which readers return rows does not matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MiniExcelLibs;
using Xunit;

public class FileReaderTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("excel-udfs-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private string WriteCsv()
    {
        string path = Path.Combine(folder, "a.csv");
        // The first data value is quoted and contains a comma, to check that quoted commas do not
        // split a cell.
        File.WriteAllText(path, "名称,金额\n\"apple, red\",5\nbanana,20\n");
        return path;
    }

    private string WriteXlsx()
    {
        string path = Path.Combine(folder, "b.xlsx");
        var sheets = new Dictionary<string, object>
        {
            ["Sheet1"] = new[] { new { 名称 = "cherry", 金额 = 100, 备注 = "x" }, new { 名称 = "date", 金额 = 9, 备注 = "y" } },
            ["Data"] = new[] { new { 代码 = "D1" } },
        };
        MiniExcel.SaveAs(path, sheets);
        return path;
    }

    /// <summary>
    /// Cells are joined with "|" and rows are sorted ordinally, so the header rows with CJK text
    /// sort after the ASCII data rows.
    /// </summary>
    private static string[] Rows(object[,] result) => Enumerable.Range(0, result.GetLength(0))
        .Select(row => string.Join("|", Enumerable.Range(0, result.GetLength(1)).Select(col => Convert.ToString(result[row, col]))))
        .OrderBy(row => row, StringComparer.Ordinal).ToArray();

    [Fact]
    public void ADO读取CSV_xlsx与文件夹()
    {
        Assert.Equal(new[] { "apple, red|5", "banana|20", "名称|金额" }, Rows(FileReader.读取_ADO文件或文件夹(WriteCsv())));
        Assert.Equal(new[] { "cherry|100|x", "date|9|y", "名称|金额|备注" }, Rows(FileReader.读取_ADO文件或文件夹(WriteXlsx())));

        // The folder holds both files. The six merged rows and the trailing "|" on the CSV row
        // show that narrower CSV rows are padded with an empty third cell to the width of the xlsx
        // block.
        var merged = Rows(FileReader.读取_ADO文件或文件夹(folder));
        Assert.Equal(6, merged.Length);
        Assert.Contains("apple, red|5|", merged);
        Assert.Contains("cherry|100|x", merged);
        // 较窄的块在前时，合并结果取最宽的列数
        Assert.Equal(new[] { "a|", "b|c" }, Rows(FileHelper.MergeArrays(new[] { new object[,] { { "a" } }, new object[,] { { "b", "c" } } })));
    }

    [Fact]
    public void ADO通过SQL查询指定列与工作表()
    {
        var result = FileReader.读取_ADO通过SQL查询Excel(WriteXlsx(), "Sheet1$", "SELECT 名称, 金额");
        Assert.Equal(new[] { "cherry|100", "date|9", "名称|金额" }, Rows(result));
    }

    [Fact]
    public void MiniExcel读取指定工作表()
    {
        Assert.Equal(new[] { "D1", "代码" }, Rows(FileReader.读取_MiniExcel文件或文件夹(WriteXlsx(), "Data")));
    }

    [Fact]
    public void 不存在的路径返回错误信息()
    {
        string missing = Path.Combine(folder, "missing.xlsx");
        // A missing path yields error text in cell [0,0] instead of an exception.
        Assert.StartsWith("读取文件或文件夹时出错: ", (string)FileReader.读取_ADO文件或文件夹(missing)[0, 0]);
        Assert.StartsWith("读取文件或文件夹时出错: ", (string)FileReader.读取_MiniExcel文件或文件夹(missing)[0, 0]);
    }
}
