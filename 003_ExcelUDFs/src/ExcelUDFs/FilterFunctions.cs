/*
 * Worksheet functions, exposed to Excel through Excel-DNA's ExcelFunction attribute, that take a
 * 2D range and return the rows that pass a filter. Nearly every function converts the range with
 * ToDataTable and then takes one of three routes. It may build a DataTable.Select expression and
 * hand it to 筛选条件, using EscapeColumnName, NumericColumn, EscapeValue and EscapeLikeValue for
 * names and literals. It may pass a C# predicate to 筛选_自定义条件, or it may run its own LINQ query.
 * Matching rows are copied with CopyToDataTable and turned back into an array by ToArray2D. Errors
 * and empty results give the one-cell array '无结果'; 筛选_Table uses its own FormatResult and
 * messages.
 */
using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;

namespace ExcelUDFs
{
    /// <summary>
    /// Holds no mutable state; the only field is a pattern constant, so each call works only on its
    /// own arguments and on the tables it builds.
    /// </summary>
    public static class FilterFunctions
    {
        /// <summary>
        /// Unlike the other functions, a failure comes back as a single string, '错误: ' plus the
        /// exception message, instead of an array, and an empty match gives '无数据'. filterCondition
        /// is a DataTable.Select expression that may also contain CustomRegexMatch(column,
        /// 'pattern') calls.
        /// </summary>
        [ExcelFunction(Description = "高效多列数据的高级筛选器，支持DataTable的筛选功能")]
        public static object 筛选_Table 
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "筛选条件或自定义筛选规则表达式")] string filterCondition,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE，使用列索引）")] bool useColumnHeaders = false
            )
        {
            // The try covers the table conversion, expression parse errors in Select, a missing
            // column named in CustomRegexMatch and an invalid regex pattern; all of these end in
            // the catch below.
            try
            {
                // 将输入数据转换为 DataTable
                DataTable table = dataRange.ToDataTable(useColumnHeaders);

                // 处理筛选条件，支持调用注册的自定义函数
                var filteredRows = ProcessFilterCondition(table, filterCondition);

                // Without this check a zero-row result would reach FormatResult and come back as a
                // header-only or zero-row array.
                if (filteredRows.Length == 0)
                    return new object[,] { { "无数据" } };

                // 返回筛选后的数据
                return FormatResult(filteredRows, table, useColumnHeaders);
            }
            catch (Exception ex)
            {
                return "错误: " + ex.Message;
            }
        }

        // 处理筛选条件，解析可能包含的自定义函数调用
        private static DataRow[] ProcessFilterCondition(DataTable table, string filterCondition)
        {
            // 处理筛选条件中的自定义函数调用（正则表达式等）
            var conditions = ExtractStandardCondition(filterCondition);

            // 用 DataTable.Select 进行标准筛选
            DataRow[] filteredRows = table.Select(conditions);

            // 如果条件中包含自定义函数调用，使用 PLINQ 筛选
            if (ContainsCustomFunctions(filterCondition))
            {
                // There are two passes. Select evaluates the condition with every CustomRegexMatch
                // call replaced by True, so those calls never reject a row there. This pass then
                // applies the regex to the rows Select kept, and AsOrdered keeps the Select order
                // in the parallel result. Example: Qty > 5 AND CustomRegexMatch(Code, '^A')
                // becomes Qty > 5 AND True for Select, and the surviving rows are then tested
                // against ^A on the Code column.
                return filteredRows.AsParallel().AsOrdered().Where(row => EvaluateCustomFunctions(row, filterCondition)).ToArray();
            }

            // With no custom call present, the Select result is returned as it is.
            return filteredRows;
        }

        // CustomRegexMatch(列名, '模式') 调用：第 1 组为列名，第 2 组为模式
        private const string CustomRegexMatchCall = @"CustomRegexMatch\(([^,]+),\s*'([^']+)'\)";

        // 手动解析条件中的标准筛选条件，排除自定义函数部分
        private static string ExtractStandardCondition(string filterCondition)
        {
            // 简单去除自定义函数调用部分；带引号的模式整体去除，模式中可以有括号
            return Regex.Replace(filterCondition, CustomRegexMatchCall + @"|CustomRegexMatch\([^\)]+\)", "True");
        }

        // 判断条件中是否包含自定义函数
        private static bool ContainsCustomFunctions(string filterCondition)
        {
            // The test is case-sensitive, like the regex in ExtractStandardCondition. If the name
            // appears but no call with a quoted pattern matches, EvaluateCustomFunctions passes
            // every row.
            return filterCondition.Contains("CustomRegexMatch");
        }

        // 手动评估包含自定义函数的部分
        private static bool EvaluateCustomFunctions(DataRow row, string filterCondition)
        {
            // 自定义函数是 CustomRegexMatch
            Regex regex = new Regex(CustomRegexMatchCall);
            // Match finds the first call in the condition, and that call's column and pattern
            // decide the row. The Regex object is built again on every call, which means once per
            // row.
            Match match = regex.Match(filterCondition);

            if (match.Success)
            {
                // The column text may be bracketed, as in Select syntax; [My Col] is looked up as
                // My Col.
                string columnName = match.Groups[1].Value.Trim().Trim('[', ']');
                // Group 2 is the text between the quotes and is used as a .NET regex as written.
                // It cannot contain a single quote, because the capture stops at the first one.
                string pattern = match.Groups[2].Value;

                // 手动进行正则匹配，确保支持列名
                return Regex.IsMatch(row[columnName]?.ToString() ?? "", pattern);
            }

            return true; // 如果没有找到自定义函数，则直接通过
        }

        // 格式化结果并返回
        private static object[,] FormatResult(DataRow[] filteredRows, DataTable table, bool useColumnHeaders)
        {
            // Copies the rows cell by cell into a rectangular array sized by the table's column
            // count. With headers, row 0 holds the column names and data starts at row 1. Example:
            // 3 rows of a 4-column table give a 4×4 array with headers, or a 3×4 array without.
            int columnCount = table.Columns.Count;
            object[,] result;

            if (useColumnHeaders)
            {
                result = new object[filteredRows.Length + 1, columnCount];  // 包含标题行

                // 填写标题行
                for (int i = 0; i < columnCount; i++)
                {
                    // Names are taken from the DataTable as ToDataTable created them, so they line
                    // up with the data columns copied below.
                    result[0, i] = table.Columns[i].ColumnName;
                }

                // 填写数据
                for (int i = 0; i < filteredRows.Length; i++)
                {
                    for (int j = 0; j < columnCount; j++)
                    {
                        // The i + 1 offset keeps the data below the header row in row 0.
                        result[i + 1, j] = filteredRows[i][j];
                    }
                }
            }
            else
            {
                // Without headers the array has exactly one row per filtered row. A zero-row input
                // cannot reach this branch from 筛选_Table, because of its empty check.
                result = new object[filteredRows.Length, columnCount];  // 不包含标题行

                // 填写数据
                for (int i = 0; i < filteredRows.Length; i++)
                {
                    for (int j = 0; j < columnCount; j++)
                    {
                        result[i, j] = filteredRows[i][j];
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// This is the shared path for the expression-based filters. The range becomes a DataTable,
        /// DataTable.Select parses and applies the condition, and the matching rows are copied into
        /// a new table and then to an array via ToArray2D. Any exception, such as a syntax error in
        /// the condition, an unknown column or a failed Convert, is caught and gives the same
        /// one-cell '无结果' as an empty match, so a caller cannot tell the two apart.
        /// </summary>
        private static object[,] 筛选条件(object[,] dataRange, string condition, bool useHeaders = false)
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                var filteredRows = table.Select(condition);
                // CopyToDataTable throws on an empty row sequence, so the empty case is returned
                // before it is called.
                if (filteredRows.Length == 0) return new object[,] { { "无结果" } };
                return filteredRows.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        /// <summary>
        /// This is the predicate counterpart of 筛选条件: each row is tested in C# by predicate, in
        /// table order. Exceptions thrown by the predicate, such as a missing column, an invalid
        /// regex or a failed conversion, are caught here and give '无结果'.
        /// </summary>
        private static object[,] 筛选_自定义条件(object[,] dataRange, Func<DataRow, bool> predicate, bool useHeaders = false)
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // ToArray runs the predicate once per row inside the try and supplies the Length
                // used for the empty check.
                var filteredRows = table.AsEnumerable().Where(predicate).ToArray();
                if (filteredRows.Length == 0) return new object[,] { { "无结果" } };
                return filteredRows.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        /// <summary>
        /// 筛选出列中大于指定值的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="threshold">筛选的阈值。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中大于指定值的行")]
        public static object[,] 筛选_大于
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "筛选的阈值")] double threshold,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Example: column Unit Price with threshold 10 gives Convert([Unit Price],
            // 'System.Double') > 10, a numeric comparison rather than a text one. The comparison
            // is strict, so a value equal to the threshold is excluded.
            return 筛选条件(dataRange, $"{NumericColumn(columnName)} > {threshold}", useHeaders);
        }

        /// <summary>
        /// 筛选出列中小于指定值的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="threshold">筛选的阈值。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中小于指定值的行")]
        public static object[,] 筛选_小于
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "筛选的阈值")] double threshold,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // The comparison is strictly less than, so a row equal to the threshold is left out.
            return 筛选条件(dataRange, $"{NumericColumn(columnName)} < {threshold}", useHeaders);
        }

        /// <summary>
        /// 筛选出列中介于指定范围的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="minValue">最小值。</param>
        /// <param name="maxValue">最大值。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中介于指定范围的行")]
        public static object[,] 筛选_介于
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "最小值")] double minValue,
                [ExcelArgument(Description = "最大值")] double maxValue,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Both bounds are inclusive, and a minValue greater than maxValue matches no row.
            // Example: min 10 and max 20 keep the values 10, 15 and 20 and drop 9 and 21.
            return 筛选条件(dataRange, $"{NumericColumn(columnName)} >= {minValue} AND {NumericColumn(columnName)} <= {maxValue}", useHeaders);
        }

        /// <summary>
        /// 筛选出列中等于指定值的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="value">要匹配的值。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中等于指定值的行")]
        public static object[,] 筛选_等于
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "要匹配的值")] object value,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // The value is compared as quoted text: value.ToString() with its single quotes
            // doubled, so O'Neil becomes 'O''Neil'. The column side is only bracketed, not
            // converted, unlike the numeric filters above.
            string escapedValue = EscapeValue(value.ToString());
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} = '{escapedValue}'", useHeaders);
        }

        /// <summary>
        /// 筛选出列中不等于指定值的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="value">要匹配的值。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中不等于指定值的行")]
        public static object[,] 筛选_不等于
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "要匹配的值")] object value,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // This uses the same quoting as 筛选_等于, with <> in place of =.
            string escapedValue = EscapeValue(value.ToString());
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} <> '{escapedValue}'", useHeaders);
        }

        /// <summary>
        /// 筛选出列中包含指定字符串的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="substring">要包含的字符串。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中包含指定字符串的行")]
        public static object[,] 筛选_包含
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "要包含的字符串")] string substring,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Example: the substring 50% becomes 50[%], so the condition reads Col LIKE '%50[%]%'
            // and only a literal percent sign matches.
            string escapedValue = EscapeValue(EscapeLikeValue(substring));
            // Quotes are doubled by EscapeValue, and wildcards and brackets are bracketed by
            // EscapeLikeValue. The text then sits between % wildcards, so it matches anywhere in the cell.
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} LIKE '%{escapedValue}%'", useHeaders);
        }

        /// <summary>
        /// 筛选出列中不包含指定字符串的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="substring">不能包含的字符串。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中不包含指定字符串的行")]
        public static object[,] 筛选_不包含
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "不能包含的字符串")] string substring,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // This uses the same escaped pattern as 筛选_包含, under NOT LIKE, so the rows it returns
            // are those whose text lacks the substring.
            string escapedValue = EscapeValue(EscapeLikeValue(substring));
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} NOT LIKE '%{escapedValue}%'", useHeaders);
        }

        /// <summary>
        /// 筛选出列中符合正则表达式的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="pattern">正则表达式。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中符合正则表达式的行")]
        public static object[,] 筛选_正则匹配
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "正则表达式")] string pattern,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // The column is looked up directly on the row, so no bracketing is needed, and a
            // DBNull cell becomes empty text. The pattern is a .NET regex and may match anywhere
            // in the text unless it is anchored with ^ and $. An invalid pattern throws inside the
            // predicate and gives '无结果'.
            return 筛选_自定义条件(dataRange, row => Regex.IsMatch(row[columnName]?.ToString() ?? "", pattern), useHeaders);
        }

        /// <summary>
        /// 筛选出列中为空值的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中为空值的行")]
        public static object[,] 筛选_空值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // A row passes if the cell is null or exactly empty text. Whitespace-only text does
            // not match here, unlike 筛选_非空文本 and 筛选_缺失数据, which use IsNullOrWhiteSpace.
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} IS NULL OR {EscapeColumnName(columnName)} = ''", useHeaders);
        }

        /// <summary>
        /// 筛选出列中为非空值的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中为非空值的行")]
        public static object[,] 筛选_非空值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // This is the complement of 筛选_空值: the cell must be non-null and not ''.
            // Whitespace-only cells pass.
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} IS NOT NULL AND {EscapeColumnName(columnName)} <> ''", useHeaders);
        }

        /// <summary>
        /// 筛选出列中唯一值的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中唯一值的行")]
        public static object[,] 筛选_唯一值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // Rows are grouped by the cell object, using its Equals, and only rows whose value
                // occurs exactly once are kept. Example: A, B, A, C keeps the B and C rows, in
                // order of first appearance. The query is lazy, so Any and CopyToDataTable each
                // run it.
                var uniqueRows = table.AsEnumerable()
                    .GroupBy(row => row[columnName])
                    .Where(g => g.Count() == 1)
                    .Select(g => g.First());

                // Any guards CopyToDataTable, which throws on an empty sequence.
                if (!uniqueRows.Any()) return new object[,] { { "无结果" } };
                return uniqueRows.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        /// <summary>
        /// 筛选出列中去除重复值的行。
        /// </summary>
        /// <param name="dataRange">二维数组数据区域。</param>
        /// <param name="columnName">要筛选的列名。</param>
        /// <param name="useHeaders">是否使用列标题。</param>
        /// <returns>筛选后的行数据。</returns>
        [ExcelFunction(Description = "筛选出列中去除重复值的行")]
        public static object[,] 筛选_去重
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // This keeps the first row for each distinct cell value, in order of first
                // appearance, and later rows with the same value are dropped entirely. Example: A,
                // B, A gives the first two rows.
                var distinctRows = table.AsEnumerable()
                    .GroupBy(row => row[columnName])
                    .Select(g => g.First());

                if (!distinctRows.Any()) return new object[,] { { "无结果" } };
                return distinctRows.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        /// <summary>
        /// Returns the rows that break the rule, meaning values outside the allowed range, not the
        /// rows that meet it. governanceRule is a ';'-separated list of key=value pairs in which
        /// only the keys min and max are used. Each value is inserted into the expression text as
        /// written.
        /// </summary>
        [ExcelFunction(Description = "筛选出列中不符合数据治理规则的行")]
        public static object[,] 筛选_数据治理
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "数据治理规则描述（示例: 值必须在0到100之间）")] string governanceRule,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                string condition = "";
                string[] rules = governanceRule.Split(';');

                // 解析数据治理规则，构建筛选条件
                foreach (var rule in rules)
                {
                    var parts = rule.Split('=');
                    // A piece without exactly one '=' does not split into two parts and is
                    // skipped, and so are keys other than min and max.
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim().ToLower();
                        string value = parts[1].Trim();

                        // Keys are matched case-insensitively in this loop. A min rule adds "<
                        // min", and a max rule adds "OR > max", with the column converted to a number.
                        if (key == "min")
                            condition += $"{NumericColumn(columnName)} < {value} ";
                        else if (key == "max")
                            condition += $"OR {NumericColumn(columnName)} > {value} ";
                    }
                }

                // Trim removes the trailing space left by each appended piece. A leading OR
                // appears when max is the first rule used.
                condition = condition.Trim();
                // 检查是否以不必要的 "OR" 开头，并去除
                if (condition.StartsWith("OR "))
                {
                    condition = condition.Substring(3); // 去除开头的 "OR "
                }

                // 如果条件为空，则返回空结果
                if (string.IsNullOrEmpty(condition))
                {
                    // With no usable rule the range is never converted or read.
                    return new object[,] { { "无结果" } };
                }

                // For "min=10;max=50" the condition is "Col < 10 OR Col > 50"; for "MAX = 50" alone
                // it is "Col > 50".
                return 筛选条件(dataRange, condition, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出包含缺失数据的行")]
        public static object[,] 筛选_缺失数据
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要检查的列名，用逗号分隔")] string columns,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                // Column names are trimmed, so 'A, B' checks the columns A and B.
                var columnList = columns.Split(',').Select(c => c.Trim()).ToList(); // 将逗号分隔的列名转为列表

                // A row is returned when any listed column is DBNull, null, empty or whitespace. A
                // name that is not in the table makes row[col] throw, which 筛选_自定义条件 catches, so
                // the result is '无结果'.
                return 筛选_自定义条件(dataRange, row =>
                {
                    // 遍历所有指定列，检查是否有缺失项
                    foreach (var col in columnList)
                    {
                        if (row[col] == DBNull.Value || string.IsNullOrWhiteSpace(row[col]?.ToString()))
                            return true; // 如果该列有缺失数据，则返回 true
                    }
                    return false; // 如果没有缺失数据，则返回 false
                }, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中出现频率最高的前 N 个值")]
        public static object[,] 筛选_高频值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "要返回的前 N 个值")] int topN,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // Rows are grouped by cell value, the groups are ordered by size descending, and
                // the first topN groups are taken and then flattened. The result therefore holds
                // every row of each chosen value, not topN rows. Ties keep first-appearance order
                // because OrderByDescending is stable. Example: A, A, B, C, C, C with topN 2
                // returns the three C rows, then the two A rows. A topN of 0 or less gives '无结果'.
                var groupedValues = table.AsEnumerable()
                    .GroupBy(row => row[columnName])
                    .OrderByDescending(g => g.Count())
                    .Take(topN)
                    .SelectMany(g => g); // 展开每组的行

                if (!groupedValues.Any()) return new object[,] { { "无结果" } };
                return groupedValues.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中具有上升或下降趋势的行")]
        public static object[,] 筛选_趋势分析
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "日期列的列名")] string dateColumn,
                [ExcelArgument(Description = "值列的列名")] string valueColumn,
                [ExcelArgument(Description = "是否筛选上升趋势的数据")] bool isAscending = true,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);  // 传递 useHeaders 参数
                // Rows whose date cell does not parse are dropped, and the rest are sorted by
                // date. OrderBy is stable, so rows with equal dates keep their table order.
                var sortedRows = table.AsEnumerable()
                    .Where(row => DateTime.TryParse(row[dateColumn]?.ToString(), out _))
                    .OrderBy(row => Convert.ToDateTime(row[dateColumn])).ToArray();
                var trendRows = new List<DataRow>();

                for (int i = 0; i < sortedRows.Length; i++)
                {
                    // The earliest row has no predecessor and is always kept.
                    if (i == 0)
                    {
                        trendRows.Add(sortedRows[i]);
                        continue;
                    }

                    // 判断上升或下降趋势
                    if (double.TryParse(sortedRows[i][valueColumn]?.ToString(), out double currentValue) &&
                        double.TryParse(sortedRows[i - 1][valueColumn]?.ToString(), out double previousValue))
                    {
                        // Each row is compared with the sorted row just before it, whether or not
                        // that row was kept. Example: values 5, 7, 6, 8 in date order give 5, 7, 8
                        // for a rising trend and 5, 6 for a falling one. Equal values are kept in
                        // neither mode, and a row is skipped when its own value or the previous
                        // value does not parse.
                        if (isAscending && currentValue > previousValue)
                        {
                            trendRows.Add(sortedRows[i]);
                        }
                        else if (!isAscending && currentValue < previousValue)
                        {
                            trendRows.Add(sortedRows[i]);
                        }
                    }
                }

                if (trendRows.Count == 0) return new object[,] { { "无结果" } };
                return trendRows.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中可能的异常值")]
        public static object[,] 筛选_异常检测
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "异常检测的 Z 值阈值")] double zThreshold = 3.0,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // Every cell in the column must convert to double. A blank or text cell throws,
                // and so does Average on an empty table; in both cases the whole call returns
                // '无结果'.
                var values = table.AsEnumerable().Select(row => Convert.ToDouble(row[columnName])).ToArray();
                double mean = values.Average();
                // This is the population standard deviation, dividing by n rather than n − 1.
                // Example: 1, 2, 3, 4, 100 give a mean of 22 and a deviation of about 39.0, so 100
                // has a z of about 2.0. That row is kept with threshold 1.5 but not with the
                // default 3.0.
                double stdDev = Math.Sqrt(values.Sum(x => Math.Pow(x - mean, 2)) / values.Length);

                // If all values are equal, stdDev is 0 and each z is 0/0 = NaN. NaN > zThreshold
                // is false, so no row is returned.
                var anomalies = table.AsEnumerable()
                    .Where(row => Math.Abs((Convert.ToDouble(row[columnName]) - mean) / stdDev) > zThreshold)
                    .ToArray();

                if (anomalies.Length == 0) return new object[,] { { "无结果" } };
                return anomalies.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出日期列在指定范围内的行")]
        public static object[,] 筛选_日期范围
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的日期列名")] string columnName,
                [ExcelArgument(Description = "起始日期")] DateTime startDate,
                [ExcelArgument(Description = "结束日期")] DateTime endDate,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // 构建日期格式的筛选条件，带上井号表示日期
            string condition = $"{EscapeColumnName(columnName)} >= #{startDate:yyyy-MM-dd}# AND {EscapeColumnName(columnName)} <= #{endDate:yyyy-MM-dd}#";
            // Both bounds are inclusive and use the # date literal of DataTable expressions. Only
            // the date part of startDate and endDate is written, so their time of day is dropped.
            return 筛选条件(dataRange, condition, useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中日期不在指定范围内的行")]
        public static object[,] 筛选_日期不在范围内
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的日期列名")] string columnName,
                [ExcelArgument(Description = "起始日期")] DateTime startDate,
                [ExcelArgument(Description = "结束日期")] DateTime endDate,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // 构建排除日期范围的筛选条件，带上井号表示日期
            string condition = $"{EscapeColumnName(columnName)} < #{startDate:yyyy-MM-dd}# OR {EscapeColumnName(columnName)} > #{endDate:yyyy-MM-dd}#";
            // Uses strict < start OR > end, the reverse of 筛选_日期范围's inclusive test, so dates
            // equal to either bound are excluded.
            return 筛选条件(dataRange, condition, useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中日期为周末的行")]
        public static object[,] 筛选_日期为周末
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            return 筛选_自定义条件(dataRange, row =>
            {
                // Cells are parsed from their text form. A cell that does not parse as a date is
                // excluded here and in 筛选_日期为工作日, so the two results together can miss rows.
                if (DateTime.TryParse(row[columnName]?.ToString(), out DateTime date))
                {
                    return date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
                }
                return false;
            }, useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中日期为工作日的行")]
        public static object[,] 筛选_日期为工作日
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            return 筛选_自定义条件(dataRange, row =>
            {
                // Keeps Monday to Friday, with the same parse rule as 筛选_日期为周末.
                if (DateTime.TryParse(row[columnName]?.ToString(), out DateTime date))
                {
                    return date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday;
                }
                return false;
            }, useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中最大值的行")]
        public static object[,] 筛选_列中最大值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false)
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // The maximum is found in C#, then used to re-filter the original range. Any
                // non-numeric cell throws and results in "无结果". All rows tied at the
                // maximum are returned.
                double maxValue = table.AsEnumerable()
                                      .Max(row => Convert.ToDouble(row[columnName]));
                // The range is converted to a table a second time inside 筛选_自定义条件, and each
                // row is compared with the maximum as a number, not through its text form.
                return 筛选_自定义条件(dataRange, row => Convert.ToDouble(row[columnName]) == maxValue, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中最小值的行")]
        public static object[,] 筛选_列中最小值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false)
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // Mirrors 筛选_列中最大值: Min over the numeric conversions, then every row equal to it,
                // ties included; any non-numeric cell gives '无结果'. Example: 4, 2, 9, 2 returns
                // both rows that hold 2.
                double minValue = table.AsEnumerable()
                                      .Min(row => Convert.ToDouble(row[columnName]));
                return 筛选_自定义条件(dataRange, row => Convert.ToDouble(row[columnName]) == minValue, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "组合多个条件进行筛选，满足所有条件")]
        public static object[,] 筛选_满足所有条件
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "多个条件，用逗号分隔")] string conditions,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                // The text is split on every comma and each piece is trimmed. Example: A > 1, Name
                // = 'x' becomes (A > 1) AND (Name = 'x').
                var conditionList = conditions.Split(',').Select(c => c.Trim()).ToList();
                // Each piece is put in parentheses, so a piece that itself contains OR stays whole.
                string combinedCondition = string.Join(" AND ", conditionList.Select(c => $"({c})"));  // 使用 AND 组合条件
                return 筛选条件(dataRange, combinedCondition, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "组合多个条件进行筛选，满足任一条件")]
        public static object[,] 筛选_满足任一条件
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "多个条件，用逗号分隔")] string conditions,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var conditionList = conditions.Split(',').Select(c => c.Trim()).ToList();
                // Pieces are joined without parentheses. Example: A > 1, B < 0 becomes A > 1 OR B
                // < 0.
                string combinedCondition = string.Join(" OR ", conditionList);  // 使用 OR 组合条件
                return 筛选条件(dataRange, combinedCondition, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中非空文本的行")]
        public static object[,] 筛选_非空文本
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Whitespace-only text counts as empty here, unlike 筛选_非空值, which only rejects null
            // and ''.
            return 筛选_自定义条件(dataRange, row => !string.IsNullOrWhiteSpace(row[columnName]?.ToString()), useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中以指定文本开头的行")]
        public static object[,] 筛选_以指定文本开头
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "指定的开头文本")] string startText,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            string escapedValue = EscapeValue(EscapeLikeValue(startText));
            // This is a prefix match, LIKE 'text%'. Example: AB*1 is escaped to AB[*]1, giving Col
            // LIKE 'AB[*]1%'.
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} LIKE '{escapedValue}%'", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中以指定文本结尾的行")]
        public static object[,] 筛选_以指定文本结尾
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "指定的结尾文本")] string endText,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            string escapedValue = EscapeValue(EscapeLikeValue(endText));
            // This is a suffix match, LIKE '%text', with the same escaping as 筛选_以指定文本开头.
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} LIKE '%{escapedValue}'", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中值为 null 或空的行")]
        public static object[,] 筛选_值为null或空
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Uses the same condition as 筛选_空值, so whitespace-only cells are not matched.
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} IS NULL OR {EscapeColumnName(columnName)} = ''", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中排除指定值的行")]
        public static object[,] 筛选_排除指定值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "要排除的值")] object excludeValue,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            string escapedValue = EscapeValue(excludeValue.ToString());
            // Uses the same condition as 筛选_不等于: the value is compared as quoted text with its
            // single quotes doubled.
            return 筛选条件(dataRange, $"{EscapeColumnName(columnName)} <> '{escapedValue}'", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中值在指定范围内的行")]
        public static object[,] 筛选_值范围
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "最小值")] double minValue,
                [ExcelArgument(Description = "最大值")] double maxValue,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Inclusive at both ends: the same condition as 筛选_介于.
            return 筛选_介于(dataRange, columnName, minValue, maxValue, useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中数值总和大于指定值的行")]
        public static object[,] 筛选_列总和大于
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名，用逗号分隔")] string columns,
                [ExcelArgument(Description = "要筛选的阈值")] double threshold,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var columnList = columns.Split(',').Select(c => c.Trim()).ToList();
                // Every listed column must parse as a number; a single blank or text cell rejects
                // the row instead of counting as 0. Example: A = 30 and B = 80 with threshold 100
                // give 110 > 100, so the row is kept; with B blank the row is dropped.
                return 筛选_自定义条件(dataRange, row =>
                {
                    double sum = 0;
                    foreach (var column in columnList)
                    {
                        if (double.TryParse(row[column]?.ToString(), out double value))
                        {
                            sum += value;
                        }
                        else
                        {
                            return false;  // 如果有列无法转换为数字，直接返回 false
                        }
                    }
                    return sum > threshold;
                }, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中数值平均值小于指定值的行")]
        public static object[,] 筛选_列平均值小于
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名，用逗号分隔")] string columns,
                [ExcelArgument(Description = "要筛选的阈值")] double threshold,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var columnList = columns.Split(',').Select(c => c.Trim()).ToList();
                // Cells that do not parse are left out of both the sum and the count. Example: A =
                // 10, B = x and C = 20 average to 15, so a threshold of 20 keeps the row. A row
                // with no parseable cell has a count of 0 and is rejected before any division.
                return 筛选_自定义条件(dataRange, row =>
                {
                    double sum = 0;
                    int count = 0;
                    foreach (var column in columnList)
                    {
                        if (double.TryParse(row[column]?.ToString(), out double value))
                        {
                            sum += value;
                            count++;
                        }
                    }
                    return count > 0 && sum / count < threshold;
                }, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中数值平均值大于指定值的行")]
        public static object[,] 筛选_列平均值大于
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名，用逗号分隔")] string columns,
                [ExcelArgument(Description = "要筛选的阈值")] double threshold,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var columnList = columns.Split(',').Select(c => c.Trim()).ToList();
                // Uses the same averaging as 筛选_列平均值小于, compared with > instead of <.
                return 筛选_自定义条件(dataRange, row =>
                {
                    double sum = 0;
                    int count = 0;
                    foreach (var column in columnList)
                    {
                        if (double.TryParse(row[column]?.ToString(), out double value))
                        {
                            sum += value;
                            count++;
                        }
                    }
                    return count > 0 && sum / count > threshold;
                }, useHeaders);
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出前 N 个数据")]
        public static object[,] 筛选_TopN
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "要返回的前 N 个数据")] int N,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // Rows are sorted by numeric value, descending. OrderByDescending is stable, so
                // ties keep table order, and Take cuts at exactly N rows even in the middle of a
                // tie. An N of 0 or less returns '无结果', and a non-numeric cell throws and also
                // gives '无结果'.
                var topRows = table.AsEnumerable()
                                   .OrderByDescending(row => Convert.ToDouble(row[columnName]))
                                   .Take(N)
                                   .ToArray();

                if (topRows.Length == 0) return new object[,] { { "无结果" } };
                return topRows.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中倒数前 N 个数据")]
        public static object[,] 筛选_倒数TopN
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "要返回的前 N 个数据")] int N,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                var table = dataRange.ToDataTable(useHeaders);
                // This is the ascending counterpart of 筛选_TopN, with the same tie, N and
                // conversion rules.
                var bottomRows = table.AsEnumerable()
                                      .OrderBy(row => Convert.ToDouble(row[columnName]))
                                      .Take(N)
                                      .ToArray();

                if (bottomRows.Length == 0) return new object[,] { { "无结果" } };
                return bottomRows.CopyToDataTable().ToArray2D();
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        [ExcelFunction(Description = "筛选出列中文本长度满足指定条件的行")]
        public static object[,] 筛选_文本长度
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "文本的最小长度")] int minLength,
                [ExcelArgument(Description = "文本的最大长度")] int maxLength,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Both bounds are inclusive, and LEN is the length function of DataTable expressions.
            // Example: min 2 and max 4 keep ab, abc and abcd and drop a and abcde.
            string condition = $"LEN({EscapeColumnName(columnName)}) >= {minLength} AND LEN({EscapeColumnName(columnName)}) <= {maxLength}";
            return 筛选条件(dataRange, condition, useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中非负值的行")]
        public static object[,] 筛选_非负值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Zero passes here, while 筛选_正值 excludes it.
            return 筛选条件(dataRange, $"{NumericColumn(columnName)} >= 0", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中为负值的行")]
        public static object[,] 筛选_负值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Strictly negative; a cell that converts to 0 is excluded.
            return 筛选条件(dataRange, $"{NumericColumn(columnName)} < 0", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中为正值的行")]
        public static object[,] 筛选_正值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // Strictly positive after conversion to double, so 0 is left out.
            return 筛选条件(dataRange, $"{NumericColumn(columnName)} > 0", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中为零值的行")]
        public static object[,] 筛选_零值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // The cell is compared with 0 after conversion to System.Double, not as text.
            return 筛选条件(dataRange, $"{NumericColumn(columnName)} = 0", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中非零值的行")]
        public static object[,] 筛选_非零值
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "要筛选的列名")] string columnName,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            // The complement of 筛选_零值 among cells that convert to a number.
            return 筛选条件(dataRange, $"{NumericColumn(columnName)} <> 0", useHeaders);
        }

        [ExcelFunction(Description = "筛选出列中具有动态计算结果的行")]
        public static object[,] 筛选_动态列计算
            (
                [ExcelArgument(Description = "要筛选的数据区域")] object[,] dataRange,
                [ExcelArgument(Description = "动态计算的列名和计算公式")] string calculationFunc,
                [ExcelArgument(Description = "是否使用列标题（默认: FALSE）")] bool useHeaders = false
            )
        {
            try
            {
                    // The text is split at the first '=' only, so Total = A + B gives the new
                    // column Total and the expression A + B.
                    var parts = calculationFunc.Split(new[] { '=' }, 2);
                    if (parts.Length != 2)
                    {
                        // An argument without '=' returns this message instead of '无结果'.
                        return new object[,] { { "无效的计算公式" } };  // 如果表达式格式无效
                    }

                    string newColumnName = parts[0].Trim();
                    string expression = parts[1].Trim();  // 计算公式，如 "A + B"

                    // The new double column is added before the expression is checked. A name
                    // already present in the table throws a duplicate-name error, which gives
                    // '无结果'.
                    var table = dataRange.ToDataTable(useHeaders);  // 传递 useHeaders 参数
                    // 添加新列来存储计算结果
                    table.Columns.Add(newColumnName, typeof(double));

                    // 解析表达式，替换列名并计算
                    var regex = new Regex(@"(.+)\+(.+)");  // 只支持 A + B 结构
                    // The greedy first group splits at the last '+': A + B + C gives A + B and C,
                    // and A + B is then looked up as a single column name, which throws and gives
                    // '无结果'. An expression with no '+' returns '不支持的表达式'.
                    var match = regex.Match(expression);
                    if (!match.Success)
                    {
                        return new object[,] { { "不支持的表达式" } };  // 目前只支持简单的加法表达式
                    }

                    string columnA = match.Groups[1].Value.Trim();
                    string columnB = match.Groups[2].Value.Trim();

                    // 按行计算新列的值
                    foreach (DataRow row in table.Rows)
                    {
                        // A cell that fails to parse leaves its operand at 0, since TryParse sets
                        // it to 0 on failure, so blanks and text add nothing.
                        double value1 = 0, value2 = 0;

                        // 解析列中的值并确保转换为 double 类型
                        double.TryParse(row[columnA]?.ToString(), out value1);
                        double.TryParse(row[columnB]?.ToString(), out value2);

                        // 计算表达式并存储结果
                        row[newColumnName] = value1 + value2;
                    }

                    // 筛选新列值大于 100 的行
                    var filteredRows = table.AsEnumerable()
                                            .Where(row => Convert.ToDouble(row[newColumnName]) > 100)
                                            .ToArray();

                    // Only rows whose sum is greater than 100 are returned; this limit is fixed
                    // and is not an argument. Example: A = 60 and B = 50 give 110, so the row is
                    // kept, and the output includes the new column as its last one.
                    if (filteredRows.Length == 0) return new object[,] { { "无结果" } };
                    return filteredRows.CopyToDataTable().ToArray2D();
            
            }
            catch
            {
                return new object[,] { { "无结果" } };
            }
        }

        // 辅助方法
        private static string EscapeColumnName(string columnName)
        {
            // 检查是否需要使用方括号，处理非法字符和关键字
            if (Regex.IsMatch(columnName, @"\W|^\d|^(AND|BETWEEN|CHILD|FALSE|IN|IS|LIKE|NOT|NULL|OR|PARENT|TRUE)$", RegexOptions.IgnoreCase))  // 检测非单词字符、数字开头与关键字
            {
                // \W matches anything other than a letter, digit or underscore, such as a space or
                // '-'. Such names, names starting with a digit and expression keywords are
                // bracketed. Chinese letters count as word characters and stay unbracketed.
                return $"[{columnName}]";  // 使用方括号来包裹列名
            }
            // Plain names are returned without brackets. Example: Price stays Price, Unit Price
            // becomes [Unit Price], 1st becomes [1st] and or becomes [or].
            return columnName;
        }

        /// <summary>
        /// Wraps the escaped column in the expression Convert function. Example: Unit Price gives
        /// Convert([Unit Price], 'System.Double'). A text cell that cannot be converted makes
        /// Select throw, so the calling filter returns '无结果' for the whole range, not just for that
        /// row.
        /// </summary>
        private static string NumericColumn(string columnName)
        {
            // 列转换为数字后再比较，而不是按文本比较
            return $"Convert({EscapeColumnName(columnName)}, 'System.Double')";
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted literal in a filter
        /// expression. Example: O'Neil becomes O''Neil.
        /// </summary>
        private static string EscapeValue(string value)
        {
            return value.Replace("'", "''"); // 转义单引号
        }

        /// <summary>
        /// Example: 10%*[a] becomes 10[%][*][[]a[]]. The callers apply EscapeValue afterwards,
        /// which only touches single quotes, so the brackets survive.
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            // LIKE 中的通配符 * 与 % 以及方括号放进方括号，按原字符匹配
            return Regex.Replace(value, @"[\[\]*%]", "[$0]");
        }
    }
}
