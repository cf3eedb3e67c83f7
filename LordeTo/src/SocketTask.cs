using System;
using System.Runtime.InteropServices;

namespace LordeTo
{
    /// <summary>
    /// 原生线程池交给任务函数的任务结构体（与 netclient.dll 中的 TSocketTask 布局一致）
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SocketTask
    {
        public IntPtr Function;     // 任务函数
        public IntPtr Sender;       // 提交任务的客户端
        public int ClientId;        // 连接ID
        public IntPtr DataBuffer;   // 数据（整帧）
        public int DataLength;      // 数据长度
        public int BufferType;      // 0 = 复制
        public IntPtr WParam;
        public IntPtr LParam;

        public static SocketTask GetTaskFromPtr(IntPtr pTask)
        {
            return Marshal.PtrToStructure<SocketTask>(pTask);
        }
    }
}
