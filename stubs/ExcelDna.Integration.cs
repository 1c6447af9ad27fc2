// 替身：代替 Excel-DNA 集成库 (ExcelDna.Integration)，本机的包源不提供它；只含本加载项用到的成员。
using System;

namespace ExcelDna.Integration
{
    /// <summary>
    /// 标记一个公开静态方法为工作表函数。
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute
    {
        public string Description { get; set; }
    }

    /// <summary>
    /// 描述工作表函数的一个参数。
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class ExcelArgumentAttribute : Attribute
    {
        public string Description { get; set; }
    }

    /// <summary>
    /// 单元格中省略的参数，由宿主传入 object 参数。
    /// </summary>
    public sealed class ExcelMissing
    {
        public static readonly ExcelMissing Value = new ExcelMissing();

        private ExcelMissing() { }
    }

    /// <summary>
    /// 加载项在加载和卸载时由宿主调用。
    /// </summary>
    public interface IExcelAddIn
    {
        void AutoOpen();
        void AutoClose();
    }
}

namespace ExcelDna.Integration.CustomUI
{
}
