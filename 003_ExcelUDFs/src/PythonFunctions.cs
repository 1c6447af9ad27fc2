/*
 * Exposes Python execution and a Python API service as Excel worksheet functions, all delegating
 * to one static PythonExecutor. The three run functions turn their optional Excel arguments into
 * typed options, with an omitted or null argument taking its default. Each then makes a single
 * executor call whose result goes straight to the cell. The remaining functions either return
 * executor text directly or format its status and port into one string. Because the executor is a
 * single static instance, whatever state it keeps is shared by every call made through this class.
 */
using DRARITEC_Tool.Common.Utilities;
using ExcelDna.Integration;
using System;

/// <summary>
/// 表示 Python 自定义 Excel 函数的静态类。
/// </summary>
public static class PythonFunctions
{
    /// <summary>
    /// Created once when the class is first used and shared by every function here. The
    /// constructor's caching flag is separate from the per-call cache argument, which each run
    /// function passes on its own.
    /// </summary>
    private static readonly PythonExecutor pythonExecutor = new PythonExecutor(enableCaching: false); // 缓存开关可根据需求调整

    #region "内置Python执行器"
    /// <summary>
    /// 执行 Python 代码片段
    /// </summary>
    /// <param name="pythonCode">Python 代码</param>
    /// <param name="returnOutput">是否返回输出 (默认: TRUE)</param>
    /// <param name="outputFormat">输出格式 ('text' 或 'json', 默认: 'text')</param>
    /// <param name="asyncExecution">是否异步执行 (默认: FALSE)</param>
    /// <param name="showExecutionWindow">是否显示执行窗口 (默认: FALSE)</param>
    /// <param name="customReturnVariable">自定义返回变量 (可选)</param>
    /// <param name="enableCaching">是否启用缓存 (默认: FALSE)</param>
    /// <returns>执行结果</returns>
    [ExcelFunction(Description = "执行 Python 代码片段")]
    public static object Python_执行代码(
        [ExcelArgument(Description = "Python 代码片段")] string pythonCode,
        [ExcelArgument(Description = "是否返回输出 (默认: TRUE)")] object returnOutput,
        [ExcelArgument(Description = "输出格式 ('text' 或 'json', 默认: 'text')")] object outputFormat,
        [ExcelArgument(Description = "是否异步执行 (默认: FALSE)")] object asyncExecution,
        [ExcelArgument(Description = "是否显示执行窗口 (默认: FALSE)")] object showExecutionWindow,
        [ExcelArgument(Description = "自定义返回变量 (可选)")] object customReturnVariable,
        [ExcelArgument(Description = "是否启用缓存 (默认: FALSE)")] object enableCaching)
    {

        // An omitted argument arrives as ExcelMissing; that or null selects the default: output
        // returned, text format, no async, no window, no custom variable and no cache. Otherwise
        // Convert.ToBoolean interprets the value, so TRUE, a nonzero number or the text "TRUE" all
        // give true.
        bool returnOutputFlag = returnOutput is ExcelMissing || returnOutput == null ? true : Convert.ToBoolean(returnOutput);
        string format = outputFormat is ExcelMissing || outputFormat == null ? "text" : outputFormat.ToString();
        // Nothing here catches exceptions, unlike the JSON functions, so a value Convert.ToBoolean
        // cannot read, such as the text "yes", throws out of the function.
        bool async = !(asyncExecution is ExcelMissing) && asyncExecution != null && Convert.ToBoolean(asyncExecution);
        bool showWindow = !(showExecutionWindow is ExcelMissing) && showExecutionWindow != null && Convert.ToBoolean(showExecutionWindow);
        string customVar = customReturnVariable is ExcelMissing || customReturnVariable == null ? null : customReturnVariable.ToString();
        bool cache = !(enableCaching is ExcelMissing) && enableCaching != null && Convert.ToBoolean(enableCaching);

        // Every parsed option is passed through unchanged; only the first argument differs between
        // the three run functions.
        return pythonExecutor.ExecutePython(pythonCode, returnOutputFlag, format, async, showWindow, customVar, cache);
    }

    /// <summary>
    /// 执行 Python 脚本（通过相对路径）
    /// </summary>
    [ExcelFunction(Description = "执行 Python 脚本（通过相对路径）")]
    public static object Python_执行相对路径脚本(
        [ExcelArgument(Description = "相对路径")] string relativePath,
        [ExcelArgument(Description = "是否返回输出 (默认: TRUE)")] object returnOutput,
        [ExcelArgument(Description = "输出格式 ('text' 或 'json', 默认: 'text')")] object outputFormat,
        [ExcelArgument(Description = "是否异步执行 (默认: FALSE)")] object asyncExecution,
        [ExcelArgument(Description = "是否显示执行窗口 (默认: FALSE)")] object showExecutionWindow,
        [ExcelArgument(Description = "自定义返回变量 (可选)")] object customReturnVariable,
        [ExcelArgument(Description = "是否启用缓存 (默认: FALSE)")] object enableCaching)
    {

        // Same argument defaults as Python_执行代码; only the script locator handed to the executor
        // differs.
        bool returnOutputFlag = returnOutput is ExcelMissing || returnOutput == null ? true : Convert.ToBoolean(returnOutput);
        string format = outputFormat is ExcelMissing || outputFormat == null ? "text" : outputFormat.ToString();
        bool async = !(asyncExecution is ExcelMissing) && asyncExecution != null && Convert.ToBoolean(asyncExecution);
        bool showWindow = !(showExecutionWindow is ExcelMissing) && showExecutionWindow != null && Convert.ToBoolean(showExecutionWindow);
        string customVar = customReturnVariable is ExcelMissing || customReturnVariable == null ? null : customReturnVariable.ToString();
        bool cache = !(enableCaching is ExcelMissing) && enableCaching != null && Convert.ToBoolean(enableCaching);

        // The relative path is passed as given, and resolving it is left to the executor.
        return pythonExecutor.ExecutePythonByRelativePath(relativePath, returnOutputFlag, format, async, showWindow, customVar, cache);
    }

    /// <summary>
    /// 执行 Python 脚本（通过绝对路径）
    /// </summary>
    [ExcelFunction(Description = "执行 Python 脚本（通过绝对路径）")]
    public static object Python_执行绝对路径脚本(
        [ExcelArgument(Description = "绝对路径")] string absolutePath,
        [ExcelArgument(Description = "是否返回输出 (默认: TRUE)")] object returnOutput,
        [ExcelArgument(Description = "输出格式 ('text' 或 'json', 默认: 'text')")] object outputFormat,
        [ExcelArgument(Description = "是否异步执行 (默认: FALSE)")] object asyncExecution,
        [ExcelArgument(Description = "是否显示执行窗口 (默认: FALSE)")] object showExecutionWindow,
        [ExcelArgument(Description = "自定义返回变量 (可选)")] object customReturnVariable,
        [ExcelArgument(Description = "是否启用缓存 (默认: FALSE)")] object enableCaching)
    {

        // Parsing matches the two functions above, so a change to one default must be made in all
        // three.
        bool returnOutputFlag = returnOutput is ExcelMissing || returnOutput == null ? true : Convert.ToBoolean(returnOutput);
        string format = outputFormat is ExcelMissing || outputFormat == null ? "text" : outputFormat.ToString();
        bool async = !(asyncExecution is ExcelMissing) && asyncExecution != null && Convert.ToBoolean(asyncExecution);
        bool showWindow = !(showExecutionWindow is ExcelMissing) && showExecutionWindow != null && Convert.ToBoolean(showExecutionWindow);
        string customVar = customReturnVariable is ExcelMissing || customReturnVariable == null ? null : customReturnVariable.ToString();
        bool cache = !(enableCaching is ExcelMissing) && enableCaching != null && Convert.ToBoolean(enableCaching);

        return pythonExecutor.ExecutePythonByAbsolutePath(absolutePath, returnOutputFlag, format, async, showWindow, customVar, cache);
    }

    /// <summary>
    /// 获取 Python 解释器路径
    /// </summary>
    [ExcelFunction(Description = "获取 Python 解释器路径")]
    public static string Python_获取解释器路径()
    {
        return pythonExecutor.GetPythonPath();
    }

    /// <summary>
    /// 清空 Python 执行结果缓存
    /// </summary>
    [ExcelFunction(Description = "清空 Python 执行结果缓存")]
    public static string Python_清空缓存()
    {
        return pythonExecutor.ClearCache();
    }
    #endregion "内置Python执行器"

    #region "API管理工具"
    /// <summary>
    /// 启动 API 服务
    /// </summary>
    /// <returns>服务启动的状态信息</returns>
    [ExcelFunction(Description = "启动 API 服务")]
    public static string Python_启动API服务()
    {
        var result = pythonExecutor.StartApiService();
        // Flattens the executor's result into one string, so a status code of 200 with message OK
        // would read 状态码: 200, 消息: OK.
        return $"状态码: {result.StatusCode}, 消息: {result.Message}";
    }

    /// <summary>
    /// 停止 API 服务
    /// </summary>
    /// <returns>服务停止的状态信息</returns>
    [ExcelFunction(Description = "停止 API 服务")]
    public static string Python_停止API服务()
    {
        var result = pythonExecutor.StopApiService();
        // Uses the same format as the start result, so both replies read alike.
        return $"状态码: {result.StatusCode}, 消息: {result.Message}";
    }

    /// <summary>
    /// 查看 API 服务监听的端口
    /// </summary>
    /// <returns>监听的端口号</returns>
    [ExcelFunction(Description = "查看 Python API 监听端口")]
    public static string Python_查看API监听端口()
    {
        int? port = pythonExecutor.GetApiServicePort();
        // A null port interpolates as an empty string, leaving just 监听端口: with nothing after it.
        return $"监听端口: {port}";
    }
    #endregion "API管理工具"
}
