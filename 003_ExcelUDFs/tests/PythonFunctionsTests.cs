/*
 * Integration tests for the Excel-facing PythonFunctions wrappers. They run a real interpreter
 * from PATH. Temporary scripts append a line to a log file each time they run, so the line count
 * shows how often Python actually executed, which is how caching and async de-duplication are
 * checked. The API test starts the loopback server, posts code over HTTP and then stops it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Xunit;

public class PythonFunctionsTests
{
    /// <summary>
    /// ExcelMissing is how Excel-DNA passes an omitted argument; the Run helper fills every option
    /// not given with it, so the wrappers' own defaults apply.
    /// </summary>
    private static readonly object M = ExcelMissing.Value;

    private static object Run(string code, object returnOutput = null, object format = null, object async = null, object variable = null, object cache = null)
        => PythonFunctions.Python_执行代码(code, returnOutput ?? M, format ?? M, async ?? M, M, variable ?? M, cache ?? M);

    [Fact]
    public void 执行代码()
    {
        Assert.Equal("42", Run("print(6*7)"));
    }

    [Fact]
    public void 执行相对路径与绝对路径脚本()
    {
        // The script is written to the base directory under a random name, so the relative and
        // absolute calls reach the same file.
        string name = $"script-{Guid.NewGuid():N}.py";
        string absolutePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        File.WriteAllText(absolutePath, "print('脚本 ok')");
        try
        {
            Assert.Equal("脚本 ok", PythonFunctions.Python_执行相对路径脚本(name, M, M, M, M, M, M));
            Assert.Equal("脚本 ok", PythonFunctions.Python_执行绝对路径脚本(absolutePath, M, M, M, M, M, M));
        }
        finally
        {
            File.Delete(absolutePath);
        }
    }

    [Fact]
    public void 获取解释器路径()
    {
        Assert.True(File.Exists(PythonFunctions.Python_获取解释器路径()));
    }

    [Fact]
    public void 缓存与清空缓存()
    {
        string log = Path.GetTempFileName();
        string script = Path.ChangeExtension(log, ".py");
        // Path.GetTempFileName creates an empty log, and each real run appends one line to it, so
        // the line count equals the number of runs.
        File.WriteAllText(script, $"open(r'{log}', 'a').write('run\\n')\nprint('done')");
        int Runs() => File.ReadAllLines(log).Length;
        try
        {
            Assert.Equal("done", PythonFunctions.Python_执行绝对路径脚本(script, M, M, M, M, M, true));
            Assert.Equal("done", PythonFunctions.Python_执行绝对路径脚本(script, M, M, M, M, M, true));
            // The second identical call is served from the cache, so Python ran once.
            Assert.Equal(1, Runs());

            Assert.Equal("缓存已清空", PythonFunctions.Python_清空缓存());
            PythonFunctions.Python_执行绝对路径脚本(script, M, M, M, M, M, true);
            // After the cache is cleared, the same call runs Python again, giving two runs.
            Assert.Equal(2, Runs());
        }
        finally
        {
            File.Delete(log);
            File.Delete(script);
        }
    }

    [Fact]
    public async Task API服务_启动_执行_停止()
    {
        Assert.StartsWith("状态码: 200", PythonFunctions.Python_启动API服务());
        try
        {
            // The port is parsed out of the "监听端口: N" text.
            int port = int.Parse(PythonFunctions.Python_查看API监听端口().Replace("监听端口: ", ""));
            using (var client = new HttpClient())
            {
                var response = await client.PostAsync($"http://127.0.0.1:{port}/", new StringContent("print(6*7)"));
                Assert.Equal("42", await response.Content.ReadAsStringAsync());
            }
            // Starting again while the service runs must not report status 200.
            Assert.DoesNotContain("状态码: 200", PythonFunctions.Python_启动API服务());
        }
        finally
        {
            Assert.StartsWith("状态码: 200", PythonFunctions.Python_停止API服务());
        }
        // A second stop fails, and after stopping the port text is empty.
        Assert.DoesNotContain("状态码: 200", PythonFunctions.Python_停止API服务());
        Assert.Equal("监听端口: ", PythonFunctions.Python_查看API监听端口());
    }

    [Fact]
    public void 执行选项_错误_不返回输出_json_自定义变量()
    {
        // A non-zero exit returns standard error, which contains the traceback.
        var error = (string)Run("1/0");
        Assert.Contains("ZeroDivisionError", error);

        Assert.Equal("Python 执行成功", Run("print(6*7)", returnOutput: false));
        Assert.Equal(new object[,] { { "1", "2" }, { "3", "4" } }, Run("print('[[1,2],[3,4]]')", format: "json"));
        // The code's own print is hidden, and only the value of x is returned.
        Assert.Equal("42", Run("x = 6*7\nprint('hidden')", variable: "x"));
        // A dict printed as JSON becomes a single key/value row.
        Assert.Equal(new object[,] { { "a", "1" } }, Run("x = {'a': 1}", format: "json", variable: "x"));
    }

    [Fact]
    public void 异步执行并缓存结果_运行期间不重复启动()
    {
        string log = Path.GetTempFileName();
        // The one-second sleep keeps the process running while the polling calls below repeat the
        // same request.
        string code = $"import time\nopen(r'{log}', 'a').write('run\\n')\ntime.sleep(1)\nprint(6*7)";
        try
        {
            Assert.StartsWith("Python 已在后台异步执行", (string)Run(code, async: true, cache: true));

            var watch = Stopwatch.StartNew();
            object result;
            // Polls every 100 ms for up to 20 s. Each poll would start a new run if de-duplication
            // failed.
            while (!"42".Equals(result = Run(code, async: true, cache: true)) && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Thread.Sleep(100);
            }
            Assert.Equal("42", result);
            // The extra wait lets any stray run append to the log before the count, so a single
            // line proves Python ran once.
            Thread.Sleep(1000);
            Assert.Single(File.ReadAllLines(log));
        }
        finally
        {
            File.Delete(log);
        }
    }

    [Fact]
    public void 脚本文件不存在()
    {
        var result = (string)PythonFunctions.Python_执行相对路径脚本("missing.py", M, M, M, M, M, M);
        Assert.StartsWith("Python 脚本文件不存在: ", result);
        // The message ends with the resolved path of the missing script.
        Assert.EndsWith("missing.py", result);
    }
}
