/*
 * Tests FilterFunctions on small in-memory ranges shaped like Excel-DNA input, with doubles and
 * nulls. Each test checks which rows a filter keeps by comparing sorted first-column values.
 * Error, "no data" and "no result" outcomes come back as plain strings instead of arrays, and the
 * Names helper passes them through unchanged so they can be asserted directly.
 */
using System;
using System.Linq;
using ExcelUDFs;
using Xunit;

public class FilterFunctionsTests
{
    // Excel 传入的区域：数字为 double，空单元格为 null
    private static readonly object[,] Sales =
    {
        { "名称", "金额" }, { "apple", 5.0 }, { "banana", 20.0 }, { "cherry", 100.0 }, { "date", 9.0 }, { "apple", 0.0 }, { "egg", -3.0 },
    };

    /// <summary>结果各行首列（排序后），用于比较返回的行。</summary>
    private static string Names(object result) => result is object[,] rows
        ? string.Join(",", Enumerable.Range(0, rows.GetLength(0)).Select(row => Convert.ToString(rows[row, 0])).OrderBy(name => name, StringComparer.Ordinal))
        : (string)result;

    [Fact]
    public void Table_表达式与CustomRegexMatch()
    {
        // Banana is excluded by <> and CustomRegexMatch keeps names starting with a or b, leaving
        // both apples. The header row is kept as row 0 of the result.
        var result = (object[,])FilterFunctions.筛选_Table(Sales, "名称 <> 'banana' AND CustomRegexMatch(名称, '^[ab]')", true);
        Assert.Equal("apple,apple,名称", Names(result));
        Assert.Equal("金额", result[0, 1]);

        // An unknown column in the expression produces an "错误: " string. When nothing matches,
        // this function returns "无数据", while the column filters return "无结果", as checked at the
        // end of the file.
        Assert.StartsWith("错误: ", (string)FilterFunctions.筛选_Table(Sales, "nope = 1", true));
        Assert.Equal("无数据", Names(FilterFunctions.筛选_Table(Sales, "名称 = 'none'", true)));
    }

    [Fact]
    public void 数值筛选按数字比较()
    {
        Assert.Equal("cherry", Names(FilterFunctions.筛选_大于(Sales, "金额", 20, true)));
        // Less than 10 is strict and keeps 5, 9, 0 and -3, which are apple, date, apple and egg.
        Assert.Equal("apple,apple,date,egg", Names(FilterFunctions.筛选_小于(Sales, "金额", 10, true)));
        // Both bounds are inclusive here, so the rows with 5 and 20 are kept.
        Assert.Equal("apple,banana,date", Names(FilterFunctions.筛选_介于(Sales, "金额", 5, 20, true)));
        Assert.Equal("apple,banana,date", Names(FilterFunctions.筛选_值范围(Sales, "金额", 5, 20, true)));
        // The positive filter drops 0 and -3; the non-negative filter below keeps the zero-amount
        // apple.
        Assert.Equal("apple,banana,cherry,date", Names(FilterFunctions.筛选_正值(Sales, "金额", true)));
        Assert.Equal("egg", Names(FilterFunctions.筛选_负值(Sales, "金额", true)));
        Assert.Equal("apple", Names(FilterFunctions.筛选_零值(Sales, "金额", true)));
        Assert.Equal("apple,banana,cherry,date,egg", Names(FilterFunctions.筛选_非零值(Sales, "金额", true)));
        Assert.Equal("apple,apple,banana,cherry,date", Names(FilterFunctions.筛选_非负值(Sales, "金额", true)));
    }

    [Fact]
    public void 值匹配()
    {
        Assert.Equal("apple,apple", Names(FilterFunctions.筛选_等于(Sales, "名称", "apple", true)));
        Assert.Equal("banana,cherry,date,egg", Names(FilterFunctions.筛选_不等于(Sales, "名称", "apple", true)));
        // Only the apple row whose amount is 0.0 is removed.
        Assert.Equal("apple,banana,cherry,date,egg", Names(FilterFunctions.筛选_排除指定值(Sales, "金额", 0.0, true)));
    }

    [Fact]
    public void 文本筛选()
    {
        Assert.Equal("banana", Names(FilterFunctions.筛选_包含(Sales, "名称", "an", true)));
        Assert.Equal("cherry,egg", Names(FilterFunctions.筛选_不包含(Sales, "名称", "a", true)));
        Assert.Equal("cherry", Names(FilterFunctions.筛选_以指定文本开头(Sales, "名称", "ch", true)));
        Assert.Equal("apple,apple,date", Names(FilterFunctions.筛选_以指定文本结尾(Sales, "名称", "e", true)));
        Assert.Equal("banana,cherry", Names(FilterFunctions.筛选_正则匹配(Sales, "名称", "^[bc]", true)));
        // Names of length 3 to 4 are kept: egg has 3 letters and date has 4, while apple, banana
        // and cherry are longer.
        Assert.Equal("date,egg", Names(FilterFunctions.筛选_文本长度(Sales, "名称", 3, 4, true)));
    }

    [Fact]
    public void 空值与缺失数据()
    {
        // Both null and "" count as empty for every empty-value filter below.
        object[,] notes = { { "名称", "备注" }, { "a", null }, { "b", "" }, { "c", "x" } };
        Assert.Equal("a,b", Names(FilterFunctions.筛选_空值(notes, "备注", true)));
        Assert.Equal("c", Names(FilterFunctions.筛选_非空值(notes, "备注", true)));
        Assert.Equal("a,b", Names(FilterFunctions.筛选_值为null或空(notes, "备注", true)));
        Assert.Equal("c", Names(FilterFunctions.筛选_非空文本(notes, "备注", true)));
        // The column list is comma-separated, and the space after the comma is accepted.
        Assert.Equal("a,b", Names(FilterFunctions.筛选_缺失数据(notes, "名称, 备注", true)));
    }

    [Fact]
    public void 重复与频率()
    {
        // The unique-value filter keeps names that occur once, so both apples drop out.
        // De-duplication keeps the first apple, whose amount comes back as the text "5" in row 0,
        // with no header row.
        Assert.Equal("banana,cherry,date,egg", Names(FilterFunctions.筛选_唯一值(Sales, "名称", true)));
        var distinct = FilterFunctions.筛选_去重(Sales, "名称", true);
        Assert.Equal("apple,banana,cherry,date,egg", Names(distinct));
        Assert.Equal("5", distinct[0, 1]);
        // A count of 1 keeps the most frequent name, so both apple rows are returned.
        Assert.Equal("apple,apple", Names(FilterFunctions.筛选_高频值(Sales, "名称", 1, true)));
    }

    [Fact]
    public void 排名与并列的最大最小值()
    {
        // The top two amounts are 100 and 20; the bottom two are -3 and 0.
        Assert.Equal("banana,cherry", Names(FilterFunctions.筛选_TopN(Sales, "金额", 2, true)));
        Assert.Equal("apple,egg", Names(FilterFunctions.筛选_倒数TopN(Sales, "金额", 2, true)));
        Assert.Equal("cherry", Names(FilterFunctions.筛选_列中最大值(Sales, "金额", true)));

        object[,] tie = { { "名称", "值" }, { "x", 3.0 }, { "y", 7.0 }, { "z", 7.0 }, { "w", 3.0 } };
        // Every row equal to the maximum or minimum is returned, so ties yield two rows each.
        Assert.Equal("y,z", Names(FilterFunctions.筛选_列中最大值(tie, "值", true)));
        Assert.Equal("w,x", Names(FilterFunctions.筛选_列中最小值(tie, "值", true)));
    }

    [Fact]
    public void 日期与趋势()
    {
        // The dates are text cells. 2024-01-06 and 2024-01-07 fall on a Saturday and a Sunday.
        object[,] days =
        {
            { "日期", "值" }, { "2024-01-05", 10.0 }, { "2024-01-06", 12.0 }, { "2024-01-07", 8.0 }, { "2024-01-08", 9.0 }, { "2024-01-09", 15.0 },
        };
        var start = new DateTime(2024, 1, 6);
        var end = new DateTime(2024, 1, 8);
        Assert.Equal("2024-01-06,2024-01-07,2024-01-08", Names(FilterFunctions.筛选_日期范围(days, "日期", start, end, true)));
        Assert.Equal("2024-01-05,2024-01-09", Names(FilterFunctions.筛选_日期不在范围内(days, "日期", start, end, true)));
        Assert.Equal("2024-01-06,2024-01-07", Names(FilterFunctions.筛选_日期为周末(days, "日期", true)));
        Assert.Equal("2024-01-05,2024-01-08,2024-01-09", Names(FilterFunctions.筛选_日期为工作日(days, "日期", true)));
        // The values are 10, 12, 8, 9, 15. The first row appears in both results, and each later
        // row goes to the rising or the falling result by comparing its value with the previous
        // one.
        Assert.Equal("2024-01-05,2024-01-06,2024-01-08,2024-01-09", Names(FilterFunctions.筛选_趋势分析(days, "日期", "值", true, true)));
        Assert.Equal("2024-01-05,2024-01-07", Names(FilterFunctions.筛选_趋势分析(days, "日期", "值", false, true)));
    }

    [Fact]
    public void 数据治理与异常检测()
    {
        // Rows that break a rule are kept: egg because -3 < 0 and cherry because 100 > 50. The
        // second call shows that rule keys ignore case and allow spaces around "=".
        Assert.Equal("cherry,egg", Names(FilterFunctions.筛选_数据治理(Sales, "金额", "min=0;max=50", true)));
        Assert.Equal("cherry", Names(FilterFunctions.筛选_数据治理(Sales, "金额", "MAX = 50", true)));
        Assert.Equal("cherry", Names(FilterFunctions.筛选_异常检测(Sales, "金额", 2, true)));
    }

    [Fact]
    public void 多列计算()
    {
        // Row p has the text "x" in column B. Per these asserts, p is left out of the sum filter
        // even though A is 4, but it still passes both average filters.
        object[,] scores = { { "名称", "A", "B" }, { "p", 4.0, "x" }, { "q", 80.0, 30.0 }, { "r", 2.0, 2.0 } };
        Assert.Equal("q,r", Names(FilterFunctions.筛选_列总和大于(scores, "A,B", 3, true)));
        Assert.Equal("p,r", Names(FilterFunctions.筛选_列平均值小于(scores, "A,B", 5, true)));
        Assert.Equal("p,q", Names(FilterFunctions.筛选_列平均值大于(scores, "A,B", 3, true)));

        var total = FilterFunctions.筛选_动态列计算(scores, "Total=A+B", true);
        Assert.Equal("q", Names(total));
        // The new Total column is appended as column index 3, and only row q appears in the
        // result, with 4 + 80 + 30 = 110.
        Assert.Equal(110.0, total[0, 3]);
        // A formula without "Name=" is rejected as invalid, and an operator other than "+" is
        // reported as unsupported.
        Assert.Equal("无效的计算公式", Names(FilterFunctions.筛选_动态列计算(scores, "A+B", true)));
        Assert.Equal("不支持的表达式", Names(FilterFunctions.筛选_动态列计算(scores, "Total=A*B", true)));
    }

    [Fact]
    public void 组合条件()
    {
        // Conditions are comma-separated, and the numeric amount is compared using the quoted
        // value '5'.
        Assert.Equal("apple", Names(FilterFunctions.筛选_满足所有条件(Sales, "名称 = 'apple', 金额 = '5'", true)));
        Assert.Equal("date,egg", Names(FilterFunctions.筛选_满足任一条件(Sales, "名称 = 'egg', 名称 = 'date'", true)));
    }

    [Fact]
    public void 无标题_无匹配_列不存在()
    {
        object[,] noHeaders = { { "apple", 5.0 }, { "banana", 20.0 } };
        // Without a header row, columns are addressed as Column1, Column2 and so on.
        Assert.Equal("banana", Names(FilterFunctions.筛选_大于(noHeaders, "Column2", 10, false)));
        Assert.Equal("无结果", Names(FilterFunctions.筛选_大于(Sales, "金额", 1000, true)));
        // An unknown column gives the same "无结果" as a filter that matches no rows.
        Assert.Equal("无结果", Names(FilterFunctions.筛选_大于(Sales, "nope", 1, true)));
    }
}
