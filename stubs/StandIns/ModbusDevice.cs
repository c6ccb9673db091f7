// Stand-in for a Modbus TCP field device (a plain server, not a device model): answers function
// 0x03 (read holding registers) from a table of registers, exception 0x02 outside it.
using System.Buffers.Binary;

namespace StandIns;

public sealed class ModbusDevice(string ip, int port, Dictionary<int, ushort> registers) : TcpStandIn(ip, port)
{
    protected override void Serve(Stream stream)
    {
        while (true)
        {
            var mbap = ReadExact(stream, 7);
            var pdu = ReadExact(stream, BinaryPrimitives.ReadUInt16BigEndian(mbap.AsSpan(4)) - 1);
            byte[] answer;
            if (pdu[0] != 0x03)
                answer = [(byte)(pdu[0] | 0x80), 0x01];            // illegal function
            else
            {
                int start = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
                int quantity = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
                if (!Enumerable.Range(start, quantity).All(registers.ContainsKey))
                    answer = [0x83, 0x02];                          // illegal data address
                else
                {
                    answer = new byte[2 + quantity * 2];
                    answer[0] = 0x03;
                    answer[1] = (byte)(quantity * 2);
                    for (int i = 0; i < quantity; i++)
                        BinaryPrimitives.WriteUInt16BigEndian(answer.AsSpan(2 + i * 2), registers[start + i]);
                }
            }
            var frame = new byte[7 + answer.Length];
            mbap.AsSpan(0, 4).CopyTo(frame);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(answer.Length + 1));
            frame[6] = mbap[6];
            answer.CopyTo(frame, 7);
            stream.Write(frame);
        }
    }
}
