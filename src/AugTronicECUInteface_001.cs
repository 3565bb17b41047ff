/*
 * Wraps an 8N1 serial port, stamping each outgoing packet's checksum and collecting the start of
 * the device's reply in a fixed 1024-byte buffer. SendPacket computes the checksum over everything
 * after the 3-byte CRC header, writes it into that header in place, rewinds the receive position
 * and writes the packet. SerialPort raises DataReceived on a secondary thread, and
 * ProcessNewSerialData appends the incoming bytes there. A failed open, a failed write, or a reply
 * starting with "CRC" sets the error flag. After that, sends return false and received data is
 * discarded; nothing in the class clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

public class AugTronicECUInteface_001
{
    private System.IO.Ports.SerialPort serialPort;
    private int baudRate;
    private int serialRxBufferPosition;
    private string serialPortName;

    /// <summary>
    /// Checksum placed in the last packet sent, exposed through TxLRC.
    /// </summary>
    private ushort txLRC;
    public ushort crcECUFailValue;
    public ushort crcECUFailBytesReceived;

    public int sentBytes;
    public int sentPackets;
    public int rcvPackets;

    /// <summary>
    /// The reply to the latest send starts at index 0; the UI reads it directly.
    /// </summary>
    public byte[] serialRxBuffer = new byte[1024];

    private bool serialPortError;
    public bool SerialPortError { get { return serialPortError; } }

    private string serialPortErrorString = "No errors detected.";

    public int SerialRxBufferPosition { get { return serialRxBufferPosition; } }

    public string SerialPortErrorString { get { return serialPortErrorString; } }

    public ushort TxLRC { get { return txLRC; } }

    private List<string> warningList = new List<string>();
    public List<string> WarningsList { get { return warningList; } }

    public string[] PortList { get { return System.IO.Ports.SerialPort.GetPortNames(); } }

    //Please don't put the setting changing hooks in this function, serial errors are asynchoronous and while not encouraging utter procedural programming, 
    //just having this one function doing an assignment makes things a lot clearer.
    public AugTronicECUInteface_001(string _serialPortName, int _baudRate)
    {
        // Returns before the port is created, so serialPort stays null and only the error fields
        // are set.
        if (!BitConverter.IsLittleEndian)
        {
            serialPortError = true;
            serialPortErrorString = "This system is big endian, this is currently not supported.";
            return;
        }

        baudRate = _baudRate;
        serialPortName = _serialPortName;

        serialPort = new System.IO.Ports.SerialPort(serialPortName, baudRate, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);
        serialPort.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(DataReceivedEventHandler);
        // ISO-8859-1 maps each byte 0–255 to the character with the same code, so the cast when
        // storing recovers the exact received byte.
        serialPort.Encoding = Encoding.GetEncoding(28591);
        serialRxBufferPosition = 0;
        // A write that times out throws, which SendPacket turns into the error state.
        serialPort.ReadTimeout = 500;
        serialPort.WriteTimeout = 500;
        serialPortError = false;
        
        try
        {
            serialPort.Open();
            serialPortError = false;
            warningList.Add("Serial port opened sucessfully.");
        }
        catch
        {
            serialPortError = true;
            serialPortErrorString = "Failed to open serial port on " + serialPortName + ".";
            return;
        }
    }

    ~AugTronicECUInteface_001()
    {
        serialPort.Close();
    }

    private void DataReceivedEventHandler(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
    {
        ProcessNewSerialData();
    }

    public void ProcessNewSerialData()
    {
        if (serialPortError)
        {
            serialPort.DiscardInBuffer();
            return;
        }

        string readStr = serialPort.ReadExisting();
        for( int i = 0; i < readStr.Length; i++ ) 
        {
            // Bytes beyond 1024 since the last rewind are dropped from this read.
            if (serialRxBufferPosition >= serialRxBuffer.Length)
                break;

            serialRxBuffer[serialRxBufferPosition] = (byte) readStr[i];
            serialRxBufferPosition++;

            // The check runs once, when the third byte arrives; rcvPackets therefore counts
            // replies that reach three bytes, at most once per rewind.
            if (serialRxBufferPosition == 3)
            {
                if (serialRxBuffer[0] == 'C' && serialRxBuffer[1] == 'R' && serialRxBuffer[2] == 'C')
                {
                    serialPortError = true;
                    serialPortErrorString = "Outgoing CRC failed";
                    serialPort.Close();
                }

                rcvPackets++;
            }
        }
    }

    public void CloseSerialPort()
    {
        serialPort.Close();
    }

    /// <summary>
    /// Only moves the position; old bytes stay in the buffer until overwritten.
    /// </summary>
    public void ResetSerialBuffer()
    {
        serialRxBufferPosition = 0;
    }

    public bool SendPacket(byte[] sendData)
    {
        if (serialPortError)
            return false;

        USARTCommandHeader_001 header = new USARTCommandHeader_001();

        // sendData must be at least 6 bytes. The checksum covers everything after the 3-byte CRC
        // header. For a bare 6-byte command, that is packetSize (2 bytes) and commandByte, which
        // CalculateLRC pads to 4 bytes.
        byte[] dataForLRC = new byte[(sendData.Length - Marshal.SizeOf(header.packetHeader.crcHeader))];
        Array.Copy(sendData, Marshal.SizeOf(header.packetHeader.crcHeader), dataForLRC, 0, dataForLRC.Length);

        txLRC = InteropServices.CalculateLRC(dataForLRC);

        // Only the first 6 bytes go through the header struct to set crc16; copying them back
        // modifies the caller's array in place.
        byte[] tempBytes = new byte[Marshal.SizeOf(header)];
        Array.Copy(sendData, tempBytes, tempBytes.Length);

        USARTCommandHeader_001 tempStruct = (USARTCommandHeader_001)InteropServices.BytesToStruct(tempBytes, typeof(USARTCommandHeader_001));
        tempStruct.packetHeader.crcHeader.crc16 = txLRC;

        tempBytes = InteropServices.StructToBytes(tempStruct);

        Array.Copy(tempBytes, sendData, tempBytes.Length);

        // The receive buffer is rewound before each send, as the reply can arrive before Write
        // returns, so the reply lands at position 0, where the ACK and CRC checks look for it.
        serialRxBufferPosition = 0;

        try
        {
            serialPort.Write(sendData, 0, sendData.Length);
            sentBytes += sendData.Length;

            sentPackets++;
        }
        catch
        {
            serialPortError = true;
            serialPortErrorString = "Failure during attempt to send serial data.";
            serialPort.Close();
            return false;
        }

        return true;
    }
}
