/*
 * Tests JSONFunctions for serialisation round trips, dotted-path key lookup, conversion to Excel
 * 2-D arrays, and the error prefix each function returns for malformed input.
 */
using Newtonsoft.Json.Linq;
using Xunit;

public class JSONFunctionsTests
{
    [Fact]
    public void 序列化_反序列化_读取键值()
    {
        // Doubles serialise with ".0", and each array row becomes an inner JSON array.
        Assert.Equal("[[1.0,\"a\"],[2.0,\"b\"]]", JSONFunctions.Json_序列化(new object[,] { { 1.0, "a" }, { 2.0, "b" } }));
        Assert.Equal(1, (int)JObject.Parse((string)JSONFunctions.Json_反序列化("{\"a\":1}"))["a"]);

        const string json = "{\"a\":{\"b\":{\"c\":\"深\"}}}";
        Assert.Equal("深", JSONFunctions.Json_读取键值(json, "a.b.c"));
        // A missing segment anywhere in the path reports the last key of the requested path.
        Assert.Equal("未找到键: x", JSONFunctions.Json_读取键值(json, "a.x.c"));
    }

    [Fact]
    public void 转换为数组_数组的数组与对象()
    {
        // An array of arrays maps to rows, and an object maps to key/value rows; every value comes
        // back as a string.
        Assert.Equal(new object[,] { { "1", "2" }, { "3", "4" } }, JSONFunctions.Json_转换为数组("[[1,2],[3,4]]"));
        Assert.Equal(new object[,] { { "k", "v" }, { "n", "1" } }, JSONFunctions.Json_转换为数组("{\"k\":\"v\",\"n\":1}"));
    }

    [Fact]
    public void 格式错误的JSON返回各函数的错误信息()
    {
        Assert.StartsWith("JSON 反序列化错误: ", (string)JSONFunctions.Json_反序列化("{a:"));
        Assert.StartsWith("JSON 读取错误: ", (string)JSONFunctions.Json_读取键值("{a:", "a"));
        Assert.StartsWith("JSON 转换错误: ", (string)JSONFunctions.Json_转换为数组("[1,"));
    }
}
