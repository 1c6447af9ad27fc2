/*
 * Runs Python code snippets or script files in a child interpreter found on PATH. It can cache
 * results, run calls in the background, and serve a loopback HTTP endpoint that executes POST
 * bodies. The public entry points all funnel into Execute, which checks a cache keyed by the code
 * or script path and the output options. On a miss, Execute either calls Run directly or starts it
 * on a background task. Run launches the process, writes code to standard input, and turns the
 * exit code and output into a message, text or a JSON-derived array. The cache and the
 * running-task dictionary are shared across threads as concurrent dictionaries, while apiLock
 * guards the listener and its port.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace DRARITEC_Tool.Common.Utilities
{
    /// <summary>
    /// Python 执行器：以子进程运行 PATH 上的 Python 解释器，执行代码片段或脚本，
    /// 并可在加载项内提供执行 Python 代码的 HTTP API 服务。
    /// </summary>
    public class PythonExecutor
    {
        /// <summary>
        /// 返回自定义变量时的包装程序：运行代码或脚本（其输出不返回），再打印该变量的值。
        /// 参数依次为变量名、输出格式、脚本路径（执行代码片段时为空，代码从标准输入读取）。
        /// </summary>
        private const string ReturnVariableWrapper =
@"import io, json, runpy, sys
name, fmt, path = sys.argv[1:4]
out, sys.stdout = sys.stdout, io.StringIO()
if path:
    scope = runpy.run_path(path, run_name='__main__')
else:
    scope = {'__name__': '__main__'}
    exec(compile(sys.stdin.read(), '<code>', 'exec'), scope)
sys.stdout = out
print(json.dumps(scope[name]) if fmt == 'json' else scope[name])";

        /// <summary>
        /// This flag is OR-ed with the per-call flag, so when it is true every call caches whatever
        /// its argument says.
        /// </summary>
        private readonly bool enableCaching;
        /// <summary>
        /// The key leaves out showWindow and asyncExecution, so the same code run hidden or
        /// visible, sync or async, shares one entry. Error messages returned by Run are cached like
        /// any other result and stay until ClearCache.
        /// </summary>
        private readonly ConcurrentDictionary<(string, string, bool, string, string), object> cache = new ConcurrentDictionary<(string, string, bool, string, string), object>();
        /// <summary>
        /// Holds tasks started for async calls with caching on, so that the same key is not
        /// launched again while its task is still registered.
        /// </summary>
        private readonly ConcurrentDictionary<(string, string, bool, string, string), Task> running = new ConcurrentDictionary<(string, string, bool, string, string), Task>();
        /// <summary>
        /// Every read and write of apiListener and apiPort happens under this lock.
        /// </summary>
        private readonly object apiLock = new object();
        private HttpListener apiListener;
        private int apiPort;

        /// <summary>
        /// 创建 Python 执行器。
        /// </summary>
        /// <param name="enableCaching">是否对所有调用启用结果缓存</param>
        public PythonExecutor(bool enableCaching = false)
        {
            this.enableCaching = enableCaching;
        }

        #region "执行Python"
        /// <summary>
        /// 执行 Python 代码片段。
        /// </summary>
        /// <param name="code">Python 代码</param>
        /// <param name="returnOutput">是否返回输出，否则返回成功信息</param>
        /// <param name="outputFormat">输出格式 ('text' 或 'json')，json 时返回 Excel 数组</param>
        /// <param name="asyncExecution">是否在后台异步执行</param>
        /// <param name="showWindow">是否显示执行窗口</param>
        /// <param name="customReturnVariable">以该 Python 变量的值代替输出，为 null 时返回输出</param>
        /// <param name="enableCaching">本次调用是否启用缓存</param>
        /// <returns>执行结果</returns>
        public object ExecutePython(string code, bool returnOutput, string outputFormat, bool asyncExecution, bool showWindow, string customReturnVariable, bool enableCaching)
        {
            return Execute(code, null, returnOutput, outputFormat, asyncExecution, showWindow, customReturnVariable, enableCaching);
        }

        /// <summary>
        /// 执行 Python 脚本，路径相对于加载项所在的文件夹。
        /// </summary>
        public object ExecutePythonByRelativePath(string relativePath, bool returnOutput, string outputFormat, bool asyncExecution, bool showWindow, string customReturnVariable, bool enableCaching)
        {
            // Path.Combine returns relativePath unchanged when it is already rooted, so an
            // absolute path passed here is used as is.
            string absolutePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath);
            return ExecutePythonByAbsolutePath(absolutePath, returnOutput, outputFormat, asyncExecution, showWindow, customReturnVariable, enableCaching);
        }

        /// <summary>
        /// 执行 Python 脚本（绝对路径）。
        /// </summary>
        public object ExecutePythonByAbsolutePath(string absolutePath, bool returnOutput, string outputFormat, bool asyncExecution, bool showWindow, string customReturnVariable, bool enableCaching)
        {
            // The existence check comes before the cache lookup, so a script deleted after a
            // cached run reports as missing.
            if (!File.Exists(absolutePath))
            {
                return "Python 脚本文件不存在: " + absolutePath;
            }
            return Execute(null, absolutePath, returnOutput, outputFormat, asyncExecution, showWindow, customReturnVariable, enableCaching);
        }

        /// <summary>
        /// 按缓存与同步/异步设置执行代码片段或脚本。
        /// </summary>
        private object Execute(string code, string scriptPath, bool returnOutput, string outputFormat, bool asyncExecution, bool showWindow, string customReturnVariable, bool enableCaching)
        {
            bool caching = this.enableCaching || enableCaching;
            var key = (code, scriptPath, returnOutput, outputFormat, customReturnVariable);
            // A hit is returned even when asyncExecution is true. This is how a later async call
            // picks up the result that a finished background run stored.
            if (caching && cache.TryGetValue(key, out object cached))
            {
                return cached;
            }

            Func<object> run = () =>
            {
                object result = Run(code, scriptPath, returnOutput, outputFormat, showWindow, customReturnVariable);
                // The cache is written inside run, so for background runs the entry appears only
                // when the task finishes.
                if (caching) cache[key] = result;
                return result;
            };

            if (asyncExecution)
            {
                if (!caching)
                {
                    // Without caching, the background result is discarded; the caller only
                    // receives the notice below.
                    Task.Run(run);
                }
                else
                {
                    // 缓存时，同一调用在后台运行期间不再重复启动
                    var task = new Task<object>(run);
                    // TryAdd claims the key before the task starts. A second call while it runs
                    // finds the key taken, and its unstarted task is simply dropped.
                    if (running.TryAdd(key, task))
                    {
                        // The continuation removes the key whether the run succeeded or failed. By
                        // then run has already stored its result in the cache.
                        task.ContinueWith(_ => running.TryRemove(key, out Task _));
                        task.Start();
                    }
                }
                // With caching, the message tells the user to call again, since the next identical
                // call can return the stored result.
                return caching ? "Python 已在后台异步执行，完成后再次调用可取得结果" : "Python 已在后台异步执行";
            }
            return run();
        }

        /// <summary>
        /// 启动 Python 子进程并等待其结束。
        /// </summary>
        private static object Run(string code, string scriptPath, bool returnOutput, string outputFormat, bool showWindow, string customReturnVariable)
        {
            try
            {
                // PATH is scanned again on every run, so changes to PATH take effect without
                // restarting.
                string pythonPath = FindPython();
                if (pythonPath == null)
                {
                    return NoPythonMessage;
                }

                // Standard input uses UTF8Encoding(false) so that no byte-order mark is written
                // ahead of the code Python reads.
                var startInfo = new ProcessStartInfo(pythonPath)
                {
                    UseShellExecute = false,
                    CreateNoWindow = !showWindow,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardInputEncoding = new UTF8Encoding(false),
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                // This makes the child's stdio UTF-8, matching the encodings used to decode its
                // output and error streams above.
                startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
                // In plain mode the interpreter gets the script path, or "-" for a snippet.
                if (customReturnVariable == null)
                {
                    // "-" 表示从标准输入读取代码
                    startInfo.ArgumentList.Add(scriptPath ?? "-");
                }
                else
                {
                    // With a return variable, the wrapper is passed through -c and the rest become
                    // sys.argv[1:4]. For variable "x", format "json" and no script, the arguments
                    // are "-c", wrapper, "x", "json", "". The empty path makes the wrapper read
                    // the code from standard input. The wrapper sends the code's own prints into a
                    // StringIO and prints only the variable.
                    foreach (var argument in new[] { "-c", ReturnVariableWrapper, customReturnVariable, outputFormat, scriptPath ?? "" })
                    {
                        startInfo.ArgumentList.Add(argument);
                    }
                }

                using (var process = Process.Start(startInfo))
                {
                    // Python 先读完全部代码再执行，所以先写入代码；错误输出在独立线程上读取，不占用线程池
                    if (scriptPath == null) process.StandardInput.Write(code);
                    // Standard input is closed for scripts too, so a script that reads input sees
                    // end-of-file instead of waiting. For "-" the close marks the end of the code.
                    process.StandardInput.Close();
                    // Standard output and standard error are drained at the same time, so a child
                    // that fills one pipe cannot block while the other is being read.
                    var errorTask = Task.Factory.StartNew(() => process.StandardError.ReadToEnd(), TaskCreationOptions.LongRunning);
                    // The trailing newline from print is trimmed, so print(6*7) yields "42".
                    string output = process.StandardOutput.ReadToEnd().TrimEnd('\r', '\n');
                    process.WaitForExit();

                    if (process.ExitCode != 0)
                    {
                        // On a non-zero exit, standard output is discarded and only standard error
                        // is returned, for example a traceback naming ZeroDivisionError.
                        return "Python 执行错误: " + errorTask.Result.TrimEnd();
                    }
                    if (!returnOutput)
                    {
                        return "Python 执行成功";
                    }
                    // JSON output is parsed into a 2-D array. For example, "[[1,2],[3,4]]" becomes
                    // rows {"1","2"} and {"3","4"}.
                    return string.Equals(outputFormat, "json", StringComparison.OrdinalIgnoreCase) ? JSONFunctions.Json_转换为数组(output) : output;
                }
            }
            catch (Exception ex)
            {
                // Failures such as a process that cannot start come back as a message string
                // rather than an exception, so a cell shows text.
                return "Python 执行出错: " + ex.Message;
            }
        }
        #endregion "执行Python"

        #region "解释器与缓存"
        private const string NoPythonMessage = "未找到 Python 解释器，请将 Python 加入 PATH";

        /// <summary>
        /// 获取 Python 解释器的完整路径。
        /// </summary>
        /// <returns>解释器路径，或未找到时的提示</returns>
        public string GetPythonPath()
        {
            // Callers receive either a path or the message in one string and must tell them apart
            // by content.
            return FindPython() ?? NoPythonMessage;
        }

        /// <summary>
        /// 在 PATH 中查找 Python 解释器（Windows 上为 python.exe，其他系统为 python3 或 python）。
        /// </summary>
        private static string FindPython()
        {
            // PATH order comes first, and python3 is tried before python within each folder. With
            // PATH "/a:/b", /a/python wins over /b/python3.
            string[] names = OperatingSystem.IsWindows() ? new[] { "python.exe" } : new[] { "python3", "python" };
            foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                foreach (var name in names)
                {
                    string candidate = Path.Combine(folder, name);
                    // Empty PATH entries are skipped; otherwise Path.Combine("", name) would point
                    // at a file relative to the current directory.
                    if (folder.Length > 0 && File.Exists(candidate)) return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// 清空执行结果缓存。
        /// </summary>
        public string ClearCache()
        {
            // Only finished results are removed. A background task still running will store its
            // result after the clear.
            cache.Clear();
            return "缓存已清空";
        }
        #endregion "解释器与缓存"

        #region "API服务"
        /// <summary>
        /// 在 127.0.0.1 的空闲端口上启动 HTTP 服务：POST 的正文作为 Python 代码执行，回应执行结果。
        /// </summary>
        public (int StatusCode, string Message) StartApiService()
        {
            lock (apiLock)
            {
                // Each executor has at most one listener; a second start returns 409 with the
                // running URL.
                if (apiListener != null)
                {
                    return (409, $"API 服务已在运行: http://127.0.0.1:{apiPort}/");
                }
                try
                {
                    // Binding to port 0 lets the OS pick a free loopback port, which is then
                    // released for HttpListener. If something else takes that port in between,
                    // listener.Start throws and the call returns 500.
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();

                    var listener = new HttpListener();
                    listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                    listener.Start();
                    // The fields are set only after Start succeeds, so a failed start leaves the
                    // service reported as stopped.
                    apiListener = listener;
                    apiPort = port;
                    // ServeAsync receives this listener instance rather than the field, so the
                    // loop of a stopped listener never serves a listener started later.
                    Task.Run(() => ServeAsync(listener));
                    return (200, $"API 服务已启动: http://127.0.0.1:{port}/");
                }
                catch (Exception ex)
                {
                    return (500, "API 服务启动失败: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// 停止 API 服务。
        /// </summary>
        public (int StatusCode, string Message) StopApiService()
        {
            lock (apiLock)
            {
                if (apiListener == null)
                {
                    return (404, "API 服务未运行");
                }
                // Closing makes IsListening false and makes a pending GetContextAsync throw, which
                // ends the ServeAsync loop. apiPort keeps its old value, but GetApiServicePort
                // hides it because it checks the listener.
                apiListener.Close();
                apiListener = null;
                return (200, "API 服务已停止");
            }
        }

        /// <summary>
        /// 获取 API 服务监听的端口，未运行时为 null。
        /// </summary>
        public int? GetApiServicePort()
        {
            lock (apiLock)
            {
                return apiListener != null ? apiPort : null;
            }
        }

        /// <summary>
        /// 逐个处理请求，直到服务停止。
        /// </summary>
        private async Task ServeAsync(HttpListener listener)
        {
            // The next request is accepted only after the current response is sent, so a
            // long-running snippet delays every request behind it.
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    string code;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    {
                        code = await reader.ReadToEndAsync();
                    }
                    // Each body runs synchronously as a snippet, without caching or a return
                    // variable, and its text output is returned. Python errors are sent back as
                    // text while the response status stays at its default.
                    byte[] body = Encoding.UTF8.GetBytes(ExecutePython(code, true, "text", false, false, null, false).ToString());
                    context.Response.ContentType = "text/plain; charset=utf-8";
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    // Closing the response sends it to the client.
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // 服务停止时等待中的请求会抛出异常；单个请求出错不影响后续请求
                }
            }
        }
        #endregion "API服务"
    }
}
