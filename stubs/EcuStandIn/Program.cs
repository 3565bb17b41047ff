// Stand-in for the DME's bootloader on the serial line, so that the updater runs end to end without
// the car. It checks each packet's checksum, answers "CRC" or "ACK", and writes programmed pages
// into a flash image file. Not the real bootloader.
using System;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: EcuStandIn <serial port> <flash image file>");
    return 1;
}

using SerialPort port = new SerialPort(args[0], 19200, Parity.None, 8, StopBits.One);
port.Open();
Console.WriteLine("Serving " + args[0] + ", flash image " + args[1]);

int crcHeaderSize = Marshal.SizeOf<USARTCRCHeader_001>();
int packetHeaderSize = Marshal.SizeOf<USARTPacketHeader_001>();

while (true)
{
    byte[] packet = new byte[packetHeaderSize];
    ReadInto(packet, 0);
    USARTPacketHeader_001 header = (USARTPacketHeader_001)InteropServices.BytesToStruct(packet, typeof(USARTPacketHeader_001));
    if (header.packetSize > packetHeaderSize)
    {
        Array.Resize(ref packet, header.packetSize);
        ReadInto(packet, packetHeaderSize);
    }

    if (InteropServices.CalculateLRC(packet[crcHeaderSize..]) != header.crcHeader.crc16)
    {
        Console.WriteLine("Packet failed its checksum, answered CRC");
        port.Write("CRC");
        continue;
    }

    USARTCommandHeader_001 command = (USARTCommandHeader_001)InteropServices.BytesToStruct(packet, typeof(USARTCommandHeader_001));
    if (command.commandByte == AugTronicSerialConstants_001.USART_CMD_PROGRAM_FLASH_PAGE)
    {
        PageWriteRequestPacket pageWrite = (PageWriteRequestPacket)InteropServices.BytesToStruct(packet, typeof(PageWriteRequestPacket));
        using (FileStream flash = new FileStream(args[1], FileMode.OpenOrCreate))
        {
            flash.Seek(pageWrite.writeAddress, SeekOrigin.Begin);
            flash.Write(pageWrite.page, 0, pageWrite.page.Length);
        }
        Console.WriteLine("Command " + command.commandByte + ", page at 0x" + pageWrite.writeAddress.ToString("X4"));
    }
    else
    {
        Console.WriteLine("Command " + command.commandByte);
    }

    port.Write("ACK");
}

void ReadInto(byte[] buffer, int offset)
{
    while (offset < buffer.Length)
        offset += port.Read(buffer, offset, buffer.Length - offset);
}
