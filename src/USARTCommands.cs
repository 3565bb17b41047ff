using System.Runtime.InteropServices;

/// <summary>
/// Packed so the wire layout has no padding: one zero byte followed by the 16-bit checksum, 3 bytes
/// in all.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTCRCHeader_001
{
    public byte startZeroByte;
    public ushort crc16;
};

/// <summary>
/// Packet header is 5 bytes: the 3-byte checksum header then the total packet size in bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTPacketHeader_001
{
    public USARTCRCHeader_001 crcHeader;
    public ushort packetSize;
};

/// <summary>
/// Every command packet starts with these 6 bytes; SendPacket reads and rewrites exactly this many
/// bytes at the front of any packet.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct USARTCommandHeader_001
{
    public USARTPacketHeader_001 packetHeader;
    public byte commandByte;
}

public static class AugTronicSerialConstants_001
{
    /// <summary>
    /// One flash page is 128 words, so 256 bytes; the page array and the 256-byte steps in SendPage
    /// depend on this.
    /// </summary>
    public const int pageSizeWords = 128; 

    //Outgoing Commands from PC
    public const byte USART_CMD_START_BOOTLOADER = 5; //get out of current app, put into bootloader we also shut down any automatic onging communication and wait for new commands
    public const byte USART_CMD_START_MAIN_APPLICATION = 6; //stop bootloader execution, jump to main block and resume application mode
    public const byte USART_CMD_PROGRAM_FLASH_PAGE = 7;//Follow this command with a PageWriteRequestPacket where page size is determined by AugTronicSerialConstants_001.pageSizeWords
    public const byte USART_CMD_GET_BOOTLOADER_STATUS = 8;
    public const byte USART_CMD_PING_BOOTLOADER = 9; //wait for a reply from the DME.
}

/// <summary>
/// Total marshalled size is 6 header bytes + 2 address bytes + 256 page bytes = 264, which is
/// written into packetSize before sending.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct PageWriteRequestPacket
{
    public USARTCommandHeader_001 commandHeader;
    public ushort writeAddress;
    /// <summary>
    /// The page array must hold exactly 256 bytes when marshalled, or StructToBytes cannot lay it
    /// out.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = AugTronicSerialConstants_001.pageSizeWords * 2)]
    public byte[] page;
}
