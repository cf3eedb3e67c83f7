using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LordeTo
{
    /// <summary>
    /// 加速引擎接口：原生加速引擎 accelcore.dll（与 LordeTo.exe 同目录）的导入，以及设备指纹。
    /// Strings go to the engine as UTF-16 (wchar_t*); the engine's counters are 64-bit.
    /// </summary>
    public static class AccelerateCore
    {
        private const string DllName = "accelcore.dll";

        /// <summary>
        /// 模式一：初始化驱动，返回0表示成功
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern int InitializeDriver(int limit1, int limit2, int gameTcp, int modeOneAccelerationSuccess);

        /// <summary>
        /// DNS代理，空字符串表示关闭
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void SetDnsProxy(string jdUrl);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void AddHtmlDomainProxy(string jdUrl, string htmlProcess, string htmlDomain);

        /// <summary>
        /// PAC代理，返回0表示成功
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern int HtmlProxy(string jdUrl, string startupTimestamp, string pacText, int limit1, int limit2);

        /// <summary>
        /// 模式一：进程代理
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern void AddProcessProxy1(string gameExe, string gameExe2, string jdUrl);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void DelProcessProxy1();

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void StopProxy1();

        /// <summary>
        /// 模式二：启动代理，成功返回true
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool StartProxy2(string jdUrl, int limit1);

        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern void StopProxy2();

        /// <summary>
        /// 当前代理的流量（字节）
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        public static extern long ProxyGetInfo(string gameMoshi);

        /// <summary>
        /// 累积流量（字节）
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.StdCall)]
        public static extern long GetTotalTrafficBytes();

        /// <summary>
        /// 设备指纹：CPU ID 与主板序列号的 SHA-256 前32位十六进制，不含 '@'。
        /// A WMI query that fails counts as an empty value, so this does not throw.
        /// </summary>
        public static string GetHardwareInfo()
        {
            string joined = ReadWmi("Win32_Processor", "ProcessorId") + "|" + ReadWmi("Win32_BaseBoard", "SerialNumber");
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
                return BitConverter.ToString(hash).Replace("-", "").Substring(0, 32);
            }
        }

        // 读取第一个非空的WMI属性值，失败返回空字符串
        private static string ReadWmi(string className, string property)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + className))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in results)
                    {
                        string value = obj[property]?.ToString().Trim();
                        if (!string.IsNullOrEmpty(value))
                        {
                            return value;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }
    }
}
