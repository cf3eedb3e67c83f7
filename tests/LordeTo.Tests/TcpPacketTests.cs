using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace LordeTo.Tests
{
    public class TcpPacketTests
    {
        // 与 DllApi.SendRequest(3001, 8876, 5, 0, text, phoneBytes, -1) 组出的帧相同
        private static byte[] BuildLikeSendRequest(string text, byte[] binary)
        {
            return TcpPacket.Build(3001, 8876, 5, 0, text, binary, -1, null, null, null, null);
        }

        // 像原生线程池那样，从非托管内存解析
        private static TcpPacket ParseFromNativeMemory(byte[] frame, int length, int flag)
        {
            IntPtr buffer = Marshal.AllocHGlobal(frame.Length);
            try
            {
                Marshal.Copy(frame, 0, buffer, frame.Length);
                return TcpPacket.ParseFromBuffer(buffer, length, flag);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        [Fact]
        public void RequestWithBinaryDataParsesBackFromNativeMemory()
        {
            byte[] phone = Encoding.ASCII.GetBytes("13800000000");
            byte[] frame = BuildLikeSendRequest("香港节点@某游戏(亚服)", phone);

            TcpPacket packet = ParseFromNativeMemory(frame, frame.Length, 8876);

            Assert.Equal(8876, BitConverter.ToInt32(frame, 0));
            Assert.Equal(frame.Length - TcpPacket.HeaderLength, BitConverter.ToInt32(frame, 4));
            Assert.Equal(3001, packet.Protocol);
            Assert.Equal(5, packet.PacketNo);
            Assert.Equal("香港节点@某游戏(亚服)", packet.AdditionalText);

            byte[] emptyFrame = BuildLikeSendRequest("", null);
            TcpPacket empty = ParseFromNativeMemory(emptyFrame, emptyFrame.Length, 8876);
            Assert.Equal("", empty.AdditionalText);
        }

        [Fact]
        public void WrongFlagAndTruncatedFrameAreRefused()
        {
            byte[] frame = BuildLikeSendRequest("登录", null);

            Assert.Throws<InvalidDataException>(() => ParseFromNativeMemory(frame, frame.Length, 9999));
            Assert.Throws<InvalidDataException>(() => ParseFromNativeMemory(frame, frame.Length - 1, 8876));
            Assert.Throws<InvalidDataException>(() => ParseFromNativeMemory(frame, 4, 8876));
        }
    }
}
