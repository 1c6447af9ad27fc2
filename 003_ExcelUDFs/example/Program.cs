// 示例宿主：代替 Excel 与 Excel-DNA 的宿主部分。它加载加载项（AutoOpen/AutoClose），按方法名注册每个 [ExcelFunction]，
// 并执行从标准输入读入的公式，每行一个；@file.csv 代表一个区域。结果每行输出一行，单元格以制表符分隔。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDna.Integration;

// Every concrete class in the assembly that holds FileHelper and implements IExcelAddIn is created
// through its parameterless constructor, and AutoOpen runs on each one before any formula is read.
var assembly = typeof(FileHelper).Assembly;
var addIns = assembly.GetTypes()
    .Where(type => type.IsClass && !type.IsAbstract && typeof(IExcelAddIn).IsAssignableFrom(type))
    .Select(type => (IExcelAddIn)Activator.CreateInstance(type))
    .ToList();
addIns.ForEach(addIn => addIn.AutoOpen());

// The registry is keyed by method name alone, so lookups are case-sensitive. ToDictionary throws
// at startup if two public static [ExcelFunction] methods in different types share a name.
var functions = assembly.GetTypes()
    .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
    .Where(method => method.GetCustomAttribute<ExcelFunctionAttribute>() != null)
    .ToDictionary(method => method.Name);

string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim().Length == 0) continue;
    // Invoke wraps an exception thrown inside the called function in TargetInvocationException,
    // which is why the handler prints InnerException to show the function's own message. A failing
    // line does not stop the loop.
    try
    {
        Console.WriteLine(Format(Evaluate(line.Trim())));
    }
    catch (Exception ex)
    {
        Console.WriteLine("错误: " + (ex.InnerException ?? ex).Message);
    }
}
// AutoClose runs only after standard input reaches its end.
addIns.ForEach(addIn => addIn.AutoClose());

// 解析 =函数名(参数, ...) 并调用已注册的函数
object Evaluate(string formula)
{
    // The leading '=' is optional, and the name is any run of characters without whitespace or
    // '('. Argument text spans from the first '(' to the last ')', so "=F(a, G(b))" gives the name
    // F and the arguments "a" and "G(b)". The inner call is not evaluated; "G(b)" reaches Value
    // and is passed on as plain text.
    var match = Regex.Match(formula, @"^=?\s*([^\s(]+)\s*\((.*)\)$");
    if (!match.Success) return "无法识别的公式: " + formula;
    string name = match.Groups[1].Value;
    if (!functions.TryGetValue(name, out var method)) return "未知函数: " + name;

    var texts = SplitArguments(match.Groups[2].Value);
    var parameters = method.GetParameters();
    // Fewer texts than parameters is allowed. For "=F(1)" against three parameters, the second and
    // third get "" and are treated as omitted by Argument.
    if (texts.Count > parameters.Length) return $"参数个数错误: {name} 最多接受 {parameters.Length} 个参数";
    var arguments = parameters.Select((parameter, i) => Argument(i < texts.Count ? texts[i] : "", parameter)).ToArray();
    return method.Invoke(null, arguments);
}

// 以引号之外的逗号分隔参数
List<string> SplitArguments(string text)
{
    var result = new List<string>();
    // An empty argument list yields no texts rather than one empty string. "=F(,2)" still yields
    // "" for its first argument, which is then treated as omitted.
    if (text.Trim().Length == 0) return result;
    var current = new StringBuilder();
    bool quoted = false;
    foreach (char c in text)
    {
        // Quote characters stay in the text so that Value can strip them. A doubled quote inside
        // quoted text toggles twice and leaves the quoted state unchanged.
        if (c == '"') quoted = !quoted;
        if (c == ',' && !quoted)
        {
            result.Add(current.ToString().Trim());
            current.Clear();
        }
        else
        {
            current.Append(c);
        }
    }
    result.Add(current.ToString().Trim());
    return result;
}

// 省略的参数：object 参数得到 ExcelMissing.Value，其余得到参数的默认值；其他参数转换为参数的类型
object Argument(string text, ParameterInfo parameter)
{
    Type type = parameter.ParameterType;
    if (text.Length == 0)
    {
        // An object parameter receives ExcelMissing, which is how Excel-DNA passes an omitted
        // argument.
        if (type == typeof(object)) return ExcelMissing.Value;
        if (parameter.HasDefaultValue) return parameter.DefaultValue;
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
    object value = Value(text);
    // A number parsed as double 5.0 becomes 5 for an int parameter. Text that cannot be converted,
    // such as "abc" for a double parameter, makes ChangeType throw, and the main loop catches it
    // and prints it as an error line.
    return type == typeof(object) || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
}

// 文本、@区域、TRUE/FALSE 或数字
object Value(string text)
{
    // Quoted text is checked first, so "\"123\"" stays a string. Any other text that does not
    // parse as a range, bool or number falls through and is returned unchanged.
    if (text.Length >= 2 && text.StartsWith('"') && text.EndsWith('"')) return text[1..^1].Replace("\"\"", "\"");
    if (text.StartsWith('@')) return ReadRange(text.Substring(1));
    // bool.TryParse ignores case, so TRUE, true and True all parse.
    if (bool.TryParse(text, out bool flag)) return flag;
    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return number;
    return text;
}

// CSV 文件的单元格：数字为 double，空单元格为 null
object[,] ReadRange(string path)
{
    var cells = FileHelper.ReadCsvToArray(path);
    for (int row = 0; row < cells.GetLength(0); row++)
    {
        for (int col = 0; col < cells.GetLength(1); col++)
        {
            string text = cells[row, col] as string;
            // Empty cells become null and numeric cells become double, matching the shape of a
            // range passed in by Excel-DNA. Any other text is left unchanged.
            if (string.IsNullOrEmpty(text)) cells[row, col] = null;
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) cells[row, col] = number;
        }
    }
    return cells;
}

// 数组每行输出一行，单元格以制表符分隔
string Format(object result)
{
    // Only a 2-D array is split into rows and tab-separated cells; any other result, including
    // null, goes through Convert.ToString.
    if (result is object[,] array)
    {
        return string.Join(Environment.NewLine, Enumerable.Range(0, array.GetLength(0)).Select(row =>
            string.Join("\t", Enumerable.Range(0, array.GetLength(1)).Select(col => Convert.ToString(array[row, col], CultureInfo.InvariantCulture)))));
    }
    return Convert.ToString(result, CultureInfo.InvariantCulture);
}
