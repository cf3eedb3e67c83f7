using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LordeTo
{
    /// <summary>
    /// 协议包：请求与应答共用的唯一帧格式。
    ///
    /// 一帧由8字节的帧头和正文组成，所有整数都是小端的32位有符号整数：
    ///   帧头  flag         固定 8876
    ///         length       正文的字节数（不含这8字节帧头）
    ///   正文  protocol     业务ID（2001、3001……）
    ///         packetNo     当前包编号，即实际使用的子命令（1、2、31……）
    ///         packetTotal  总包编号（总是0）
    ///         serial       流水号（总是-1）
    ///         6个变长字段，依次为：上行文本、二进制数据、剩余时长、剩余流量、过期时间、强制注销时间；
    ///         每个字段先是4字节长度，再是该长度的字节；长度 -1 表示 null。
    ///         文本字段都是 UTF-8。
    /// 接收方先读帧头，再读 length 字节正文，把整帧（帧头加正文）交给 ParseFromBuffer。
    /// </summary>
    public class TcpPacket
    {
        public const int HeaderLength = 8;

        public int Protocol { get; private set; }
        public int PacketNo { get; private set; }
        public string AdditionalText { get; private set; }

        /// <summary>
        /// 按 SendRequest 的参数组一帧
        /// </summary>
        public static byte[] Build(int protocol, int flag, int packetNo, int packetTotal, string text, byte[] binary = null, int serial = -1,
            string remainingTime = null, string remainingTraffic = null, string expiryTime = null, string forcedLogoutTime = null)
        {
            using (var body = new MemoryStream())
            using (var writer = new BinaryWriter(body))
            {
                writer.Write(protocol);
                writer.Write(packetNo);
                writer.Write(packetTotal);
                writer.Write(serial);
                WriteField(writer, text == null ? null : Encoding.UTF8.GetBytes(text));
                WriteField(writer, binary);
                foreach (string field in new[] { remainingTime, remainingTraffic, expiryTime, forcedLogoutTime })
                {
                    WriteField(writer, field == null ? null : Encoding.UTF8.GetBytes(field));
                }
                writer.Flush();

                byte[] frame = new byte[HeaderLength + body.Length];
                BitConverter.GetBytes(flag).CopyTo(frame, 0);
                BitConverter.GetBytes((int)body.Length).CopyTo(frame, 4);
                body.ToArray().CopyTo(frame, HeaderLength);
                return frame;
            }
        }

        /// <summary>
        /// 从原生缓冲区解析一整帧；帧头、标志或长度不对时抛出异常
        /// </summary>
        public static TcpPacket ParseFromBuffer(IntPtr buffer, int length, int flag)
        {
            if (buffer == IntPtr.Zero || length < HeaderLength)
            {
                throw new InvalidDataException("数据包过短");
            }
            byte[] data = new byte[length];
            Marshal.Copy(buffer, data, 0, length);
            return Parse(data, flag);
        }

        /// <summary>
        /// 解析一整帧（帧头加正文）
        /// </summary>
        public static TcpPacket Parse(byte[] frame, int flag)
        {
            if (frame == null || frame.Length < HeaderLength)
            {
                throw new InvalidDataException("数据包过短");
            }
            if (BitConverter.ToInt32(frame, 0) != flag)
            {
                throw new InvalidDataException("数据包标志错误");
            }
            if (BitConverter.ToInt32(frame, 4) != frame.Length - HeaderLength)
            {
                throw new InvalidDataException("数据包长度错误");
            }

            try
            {
                using (var reader = new BinaryReader(new MemoryStream(frame, HeaderLength, frame.Length - HeaderLength)))
                {
                    var packet = new TcpPacket
                    {
                        Protocol = reader.ReadInt32(),
                        PacketNo = reader.ReadInt32()
                    };
                    reader.ReadInt32();  // 总包编号
                    reader.ReadInt32();  // 流水号
                    byte[] text = ReadField(reader);
                    packet.AdditionalText = text == null ? null : Encoding.UTF8.GetString(text);
                    for (int i = 0; i < 5; i++)
                    {
                        ReadField(reader);  // 二进制数据和4个文本字段，无人读取
                    }
                    if (reader.BaseStream.Position != reader.BaseStream.Length)
                    {
                        throw new InvalidDataException("数据包长度错误");
                    }
                    return packet;
                }
            }
            catch (EndOfStreamException)
            {
                throw new InvalidDataException("数据包不完整");
            }
        }

        private static void WriteField(BinaryWriter writer, byte[] field)
        {
            writer.Write(field == null ? -1 : field.Length);
            if (field != null)
            {
                writer.Write(field);
            }
        }

        private static byte[] ReadField(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length == -1)
            {
                return null;
            }
            if (length < 0 || length > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException("数据包字段长度错误");
            }
            return reader.ReadBytes(length);
        }
    }
}
