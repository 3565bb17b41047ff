/*
 * Drives AugTronicECUInteface_001 through a SerialPair, playing the far end on Dme, and checks the
 * bytes that arrive there along with the counters, reply buffer and error fields the interface
 * exposes. Packets are built as structs and turned into bytes with InteropServices.StructToBytes
 * before they go to SendPacket. Replies written on Dme reach the interface without the test
 * calling it, so the tests poll with SerialPair.WaitFor.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

public class AugTronicECUInteface_001Tests
{
    // Built as the window's button handlers build a command packet.
    private static byte[] CommandPacket(byte command)
    {
        // The checksum stays zero here, but the far end receives it filled in, so SendPacket
        // computes it. The struct marshals to 6 bytes, as the ping bytes below show.
        USARTCommandHeader_001 structData = new USARTCommandHeader_001();
        structData.packetHeader.crcHeader.startZeroByte = 0x00;
        structData.packetHeader.packetSize = (ushort)Marshal.SizeOf(structData);
        structData.commandByte = command;
        return InteropServices.StructToBytes(structData);
    }

    [Fact]
    public void ConnectReportsAMissingPortAndOpensAnExistingOne()
    {
        string missing = Path.Combine(Path.GetTempPath(), "augsplice-no-such-port");
        AugTronicECUInteface_001 failed = new AugTronicECUInteface_001(missing, 19200);
        Assert.True(failed.SerialPortError);
        Assert.Equal("Failed to open serial port on " + missing + ".", failed.SerialPortErrorString);

        using SerialPair pair = new SerialPair();
        AugTronicECUInteface_001 serialHandler = new AugTronicECUInteface_001(pair.HostEnd, 19200);
        Assert.False(serialHandler.SerialPortError);
        Assert.Contains("Serial port opened sucessfully.", serialHandler.WarningsList);
        serialHandler.CloseSerialPort();
    }

    [Fact]
    public void CommandsReachTheDmeWithTheirChecksumAndCountSentBytes()
    {
        using SerialPair pair = new SerialPair();
        AugTronicECUInteface_001 serialHandler = new AugTronicECUInteface_001(pair.HostEnd, 19200);

        Assert.True(serialHandler.SendPacket(CommandPacket(AugTronicSerialConstants_001.USART_CMD_PING_BOOTLOADER)));
        Assert.True(serialHandler.SendPacket(CommandPacket(AugTronicSerialConstants_001.USART_CMD_PING_BOOTLOADER)));

        // Start byte 00, checksum 0xFFF1 little-endian, size 6, command 0x09. The checksum covers
        // the 3 bytes after it, 06 00 09: padded to words that is 0x0006 + 0x0009 = 0x000F, and
        // 0x10000 - 0x000F = 0xFFF1.
        byte[] ping = { 0x00, 0xF1, 0xFF, 0x06, 0x00, 0x09 };
        Assert.Equal(ping, pair.ReceiveAtDme(6));
        Assert.Equal(ping, pair.ReceiveAtDme(6));
        // Both counters add up across sends, here 2 packets of 6 bytes each.
        Assert.Equal(12, serialHandler.sentBytes);
        Assert.Equal(2, serialHandler.sentPackets);
        serialHandler.CloseSerialPort();
    }

    [Fact]
    public void FirmwarePageReachesTheDmeWholeWithAChecksumThatSumsToZero()
    {
        using SerialPair pair = new SerialPair();
        AugTronicECUInteface_001 serialHandler = new AugTronicECUInteface_001(pair.HostEnd, 19200);

        // Built as button7_Click and SendPage build a page.
        PageWriteRequestPacket pageWriteRequest = new PageWriteRequestPacket();
        pageWriteRequest.commandHeader.commandByte = AugTronicSerialConstants_001.USART_CMD_PROGRAM_FLASH_PAGE;
        pageWriteRequest.writeAddress = 0x0200;
        pageWriteRequest.page = new byte[256];
        for (int i = 0; i < pageWriteRequest.page.Length; i++)
            pageWriteRequest.page[i] = (byte)(i * 7 + 1);
        // The assertions below need Marshal.SizeOf to come to 264. That is 3 checksum-header
        // bytes, 2 size bytes, 1 command byte, 2 address bytes, then the 256 page bytes at offset
        // 8.
        pageWriteRequest.commandHeader.packetHeader.packetSize = (ushort)Marshal.SizeOf(pageWriteRequest);
        Assert.True(serialHandler.SendPacket(InteropServices.StructToBytes(pageWriteRequest)));

        byte[] received = pair.ReceiveAtDme(264);
        Assert.Equal(264, BitConverter.ToUInt16(received, 3));
        Assert.Equal(AugTronicSerialConstants_001.USART_CMD_PROGRAM_FLASH_PAGE, received[5]);
        Assert.Equal(0x0200, BitConverter.ToUInt16(received, 6));
        Assert.Equal(pageWriteRequest.page, received[8..]);

        // 261 bytes after the checksum header: odd, so a zero byte closes the last word.
        int sum = BitConverter.ToUInt16(received, 1);
        // The checksum is the two's complement of the word sum of everything after it, so adding
        // the checksum word to that sum must wrap to zero.
        for (int i = 3; i < received.Length; i += 2)
            sum += received[i] | (i + 1 < received.Length ? received[i + 1] << 8 : 0);
        Assert.Equal(0, sum % 65536);
        serialHandler.CloseSerialPort();
    }

    [Fact]
    public void RepliesAreCountedAndACrcReplyStopsSending()
    {
        using SerialPair pair = new SerialPair();
        AugTronicECUInteface_001 serialHandler = new AugTronicECUInteface_001(pair.HostEnd, 19200);

        Assert.True(serialHandler.SendPacket(CommandPacket(AugTronicSerialConstants_001.USART_CMD_START_BOOTLOADER)));
        pair.ReceiveAtDme(6);
        pair.Dme.Write("ACK");
        // The reply is polled for up to five seconds, since it arrives after Write returns; its
        // three bytes then sit at the start of serialRxBuffer.
        SerialPair.WaitFor(() => serialHandler.rcvPackets == 1);
        Assert.Equal(3, serialHandler.SerialRxBufferPosition);
        Assert.Equal("ACK", Encoding.ASCII.GetString(serialHandler.serialRxBuffer, 0, 3));

        Assert.True(serialHandler.SendPacket(CommandPacket(AugTronicSerialConstants_001.USART_CMD_PING_BOOTLOADER)));
        // Sending a new packet resets the reply position to 0 before any answer arrives.
        Assert.Equal(0, serialHandler.SerialRxBufferPosition);
        pair.ReceiveAtDme(6);
        pair.Dme.Write("CRC");
        SerialPair.WaitFor(() => serialHandler.SerialPortError);
        Assert.Equal("Outgoing CRC failed", serialHandler.SerialPortErrorString);
        // Once a CRC reply has set the error, later sends are refused and return false.
        Assert.False(serialHandler.SendPacket(CommandPacket(AugTronicSerialConstants_001.USART_CMD_START_MAIN_APPLICATION)));
    }
}
