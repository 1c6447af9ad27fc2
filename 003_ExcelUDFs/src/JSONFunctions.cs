/*
 * Wraps Newtonsoft.Json as Excel worksheet functions that serialize a value, pretty-print a JSON
 * object, read a value by dotted path, or spread JSON into a cell grid. Each function catches
 * every exception and returns a prefixed message string instead, so bad input shows text in the
 * cell rather than an Excel error. Json_转换为数组 picks one of the two private helpers by the parsed
 * token type.
 */
using System;
using ExcelDna.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// 表示 JSON 自定义 Excel 函数的静态类。
/// </summary>
public static class JSONFunctions
{
    /// <summary>
    /// 将对象序列化为 JSON 字符串。
    /// </summary>
    [ExcelFunction(Description = "将对象序列化为 JSON 字符串")]
    public static string Json_序列化(
        [ExcelArgument(Description = "要序列化的对象，如数组或字典")] object data)
    {
        try
        {
            return JsonConvert.SerializeObject(data);
        }
        catch (Exception ex)
        {
            return "JSON 序列化错误: " + ex.Message;
        }
    }

    /// <summary>
    /// 将 JSON 字符串反序列化为对象并以字符串形式返回。
    /// </summary>
    [ExcelFunction(Description = "将 JSON 字符串反序列化为对象")]
    public static object Json_反序列化(
        [ExcelArgument(Description = "要反序列化的 JSON 字符串")] string jsonString)
    {
        try
        {
            // 将 JSON 反序列化为 JObject 格式
            var obj = JsonConvert.DeserializeObject<JObject>(jsonString);
            // DeserializeObject<JObject> accepts only a top-level object, so a JSON array fails
            // and ends in the catch. ToString returns indented JSON text.
            return obj.ToString(); // 返回字符串格式的对象
        }
        catch (Exception ex)
        {
            return "JSON 反序列化错误: " + ex.Message;
        }
    }

    /// <summary>
    /// 支持多层嵌套键的读取。
    /// 例如：key1.key2.key3
    /// </summary>
    [ExcelFunction(Description = "从 JSON 对象中读取单层或多层嵌套的键值")]
    public static object Json_读取键值(
        [ExcelArgument(Description = "要读取的 JSON 字符串")] string jsonString,
        [ExcelArgument(Description = "键路径，例如 'key1' 或 'key1.key2.key3'")] string keyPath)
    {
        try
        {
            var obj = JObject.Parse(jsonString);

            // 按照路径拆分多层嵌套键
            var keys = keyPath.Split('.');
            // Starts at the root and steps one key per dotted segment, so a key that itself
            // contains a dot cannot be addressed. For {"a":{"b":1}} and path a.b the loop visits
            // a, then b, and returns "1". When a segment is absent, the reply names the first
            // missing segment.
            JToken token = obj;

            foreach (var key in keys)
            {
                token = token[key];
                if (token == null)
                {
                    return "未找到键: " + key;
                }
            }

            // String values come back without their quotes, and an object or array comes back as
            // its JSON text.
            return token.ToString();
        }
        catch (Exception ex)
        {
            return "JSON 读取错误: " + ex.Message;
        }
    }

    /// <summary>
    /// 将 JSON 数据转换为 Excel 数组格式。
    /// </summary>
    [ExcelFunction(Description = "将 JSON 数据转换为 Excel 数组")]
    public static object Json_转换为数组(
        [ExcelArgument(Description = "要转换的 JSON 字符串")] string jsonString)
    {
        try
        {
            // The untyped overload yields a JArray or JObject for structured JSON and a plain
            // value for a scalar, which falls through to the last branch.
            var obj = JsonConvert.DeserializeObject(jsonString);

            if (obj is JArray jsonArray)
            {
                return ConvertJArrayToExcelArray(jsonArray);
            }
            else if (obj is JObject jsonObject)
            {
                return ConvertJObjectToExcelArray(jsonObject);
            }
            else
            {
                return $"无法处理的 JSON 类型: {obj.GetType()}";
            }
        }
        catch (Exception ex)
        {
            return "JSON 转换错误: " + ex.Message;
        }
    }

    /// <summary>
    /// 将 JSON 数组转换为 Excel 格式的二维数组。
    /// </summary>
    private static object[,] ConvertJArrayToExcelArray(JArray jsonArray)
    {
        int rowCount = jsonArray.Count;
        // Width comes from the first element only: [[1,2],[3,4]] gives a 2 by 2 grid, while
        // ["a","b"] gives 2 by 1. A later nested row shorter than the first leaves its trailing
        // cells null.
        int colCount = jsonArray[0] is JArray firstRow ? firstRow.Count : 1;

        object[,] excelArray = new object[rowCount, colCount];
        for (int i = 0; i < rowCount; i++)
        {
            if (jsonArray[i] is JArray rowArray)
            {
                for (int j = 0; j < rowArray.Count; j++)
                {
                    excelArray[i, j] = rowArray[j].ToString();
                }
            }
            else
            {
                excelArray[i, 0] = jsonArray[i].ToString();
            }
        }

        return excelArray;
    }

    /// <summary>
    /// 将 JSON 对象转换为 Excel 格式的二维数组。
    /// </summary>
    private static object[,] ConvertJObjectToExcelArray(JObject jObject)
    {
        // Each property becomes one row of name and value in document order, so {"a":1,"b":"x"}
        // gives the rows a,1 and b,x.
        object[,] excelArray = new object[jObject.Count, 2];
        int index = 0;

        foreach (var property in jObject.Properties())
        {
            excelArray[index, 0] = property.Name;
            excelArray[index, 1] = property.Value.ToString();
            index++;
        }

        return excelArray;
    }
}
