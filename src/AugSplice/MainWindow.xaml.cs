/*
 * Provides a window that connects to the device over a serial port, sends it bootloader control
 * commands and streams a firmware image to it in 256-byte pages. A 100 Hz timer polls the serial
 * handler's counters and receive buffer from the UI thread. During an upgrade, a three-byte ASCII
 * "ACK" reply is taken as leave to send the next page, while any other reply, or more than five
 * seconds since the last page, ends the upgrade as failed. Button handlers build 6-byte command
 * headers and hand them to the handler, which fills in their checksum. The firmwareWriteInProgress
 * flag is shared state that blocks other commands while pages are in flight.
 */
using System;
using System.Runtime.InteropServices;

namespace AugSplice
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Null until button2 opens a port; every command handler and the timer check it first.
        /// </summary>
        AugTronicECUInteface_001 serialHandler;
        /// <summary>
        /// Set only on big-endian hosts; button2 then refuses to create a serial handler, so no
        /// command can be sent.
        /// </summary>
        bool appDisabled = false;

        /// <summary>
        /// Tick count taken when the last page was sent; the timer measures the reply timeout from
        /// it.
        /// </summary>
        long pageWriteStartTime;
        /// <summary>
        /// ushort limits the firmware size to 65535 bytes; larger files are refused before the cast
        /// at the assignment below.
        /// </summary>
        ushort fileDataLength;
        /// <summary>
        /// Byte offset into dataByte of the next byte to send; it reaches fileDataLength after the
        /// last page.
        /// </summary>
        ushort flashBytePos;
        /// <summary>
        /// One packet reused for every page: its page buffer is refilled and writeAddress moves on
        /// by 256 after each send.
        /// </summary>
        PageWriteRequestPacket pageWriteRequest;
        /// <summary>
        /// Firmware image without its 8-byte checksum prefix.
        /// </summary>
        byte[] dataByte;
        /// <summary>
        /// True from the first page until completion, failure or timeout; while set, the other
        /// buttons do nothing.
        /// </summary>
        bool firmwareWriteInProgress = false;

        public MainWindow()
        {
            InitializeComponent();

            System.Windows.Threading.DispatcherTimer dispatcherTimer = new System.Windows.Threading.DispatcherTimer(); 
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick); 
            dispatcherTimer.Interval = new TimeSpan(100000); //one tick is a 100 nano second so we tick at 100,000 x 100ns = 100 hz
            dispatcherTimer.Start();

            // SelectedIndex is reset to 0 on each pass, so the first port ends up selected; with
            // no ports SelectedItem stays null, which button2 checks.
            foreach (string s in System.IO.Ports.SerialPort.GetPortNames())
            {
                comboBox_COMPort.Items.Add(s);
                comboBox_COMPort.SelectedIndex = 0;
            }

            // The packet structs and the checksum rely on little-endian byte order, so big-endian
            // hosts are shut out here.
            if (!BitConverter.IsLittleEndian)
            {
                label1.Content = "WARNING THIS SYSTEM IS NOT SUPPORTED ON BIG ENDIAN PLATFORMS";
                appDisabled = true;
            }
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            if (serialHandler != null)
            {
                label2.Content = "Bytes Received: " + serialHandler.SerialRxBufferPosition + " Bytes Sent: " + serialHandler.sentBytes;
                label3.Content = "Serial Port Error: " + serialHandler.SerialPortError;
                if (serialHandler.SerialPortError)
                    label3.Content += " : " + serialHandler.SerialPortErrorString;

                label7.Content = "Sent Packets: " + serialHandler.sentPackets + " Received Packets: " + serialHandler.rcvPackets;

                label8.Content = "";
                foreach (String warning in serialHandler.WarningsList)
                    label8.Content += warning + " ";

                // SendPacket rewinds the receive position before each write, so bytes 0 to 2 hold
                // the reply to the latest page; anything else there, such as a "CRC" reply, counts
                // as a transmission error.
                if( firmwareWriteInProgress && serialHandler.SerialRxBufferPosition >= 3)
                {
                    if (serialHandler.serialRxBuffer[0] == 0x41 && serialHandler.serialRxBuffer[1] == 0x43 && serialHandler.serialRxBuffer[2] == 0x4B)
                    {
                        SendPage();
                    }
                    else
                    {
                        label9.Content = "Upgrade failed, transmission error, please retry, for consistent failures contact technical support.";
                        groupBox1.IsEnabled = true;
                        firmwareWriteInProgress = false;
                    }
                }

                if (firmwareWriteInProgress)
                {
                    // 50,000,000 ticks of 100 ns is 5 seconds without an acknowledgement since the
                    // last page was sent.
                    if (DateTime.Now.Ticks - pageWriteStartTime > 50000000)
                    {
                        label9.Content = "Upgrade failed, ECU did not respond, please retry, for consistent failures contact technical support.";
                        groupBox1.IsEnabled = true;
                        firmwareWriteInProgress = false;
                    }
                }
            }
        }

        private void button1_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The confirmation is shown before the connection check, so it appears even when
            // nothing is connected.
            if (System.Windows.MessageBox.Show("This will return the DME to normal operational mode. This should not be done in the event of a failed code update.", "Confirm request", System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK)
                return;

            if (serialHandler == null || firmwareWriteInProgress == true)
                return;

            // Sends a bare 6-byte header whose packetSize is its own size; SendPacket fills crc16
            // before writing.
            USARTCommandHeader_001 structData = new USARTCommandHeader_001();
            structData.packetHeader.crcHeader.startZeroByte = 0x00;
            structData.packetHeader.packetSize = (ushort)Marshal.SizeOf(structData);
            structData.commandByte = AugTronicSerialConstants_001.USART_CMD_START_MAIN_APPLICATION;
            serialHandler.SendPacket(InteropServices.StructToBytes(structData));
        }

        private void button7_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (serialHandler == null || firmwareWriteInProgress == true)
                return;

            if (System.Windows.MessageBox.Show("Only update firmware as directed by SellaVio Ltd using only the supplied firmware. Do not remove power from DME during update.", "Confirm request", System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.Cancel)
                return;

            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "AugTronic Binary|*.bin";
            dlg.Title = "Load an AugTronic binary";
            if (dlg.ShowDialog() == true)
            {
                // Resets the byte counter so the status label counts only the bytes of this
                // upgrade.
                serialHandler.sentBytes = 0;
                pageWriteRequest = new PageWriteRequestPacket();
                pageWriteRequest.commandHeader.packetHeader.crcHeader.startZeroByte = 0x00;

                //command
                pageWriteRequest.commandHeader.commandByte = AugTronicSerialConstants_001.USART_CMD_PROGRAM_FLASH_PAGE;

                //page addr
                pageWriteRequest.writeAddress = 0x0000;
                // 256 bytes matches the ByValArray size of pageSizeWords * 2, so the marshalled
                // packet is 6 header + 2 address + 256 page = 264 bytes, the packetSize set next.
                pageWriteRequest.page = new byte[256];
                pageWriteRequest.commandHeader.packetHeader.packetSize = (ushort)Marshal.SizeOf(pageWriteRequest);

                byte[] fileBytes = System.IO.File.ReadAllBytes(dlg.FileName);

                // The file must hold at least the 8-byte checksum prefix; exactly 8 bytes gives an
                // empty image.
                if (fileBytes.Length < 8) { label9.Content = "File corrupted please re-download."; return; }

                dataByte = new byte[fileBytes.Length - 8];
                Array.Copy(fileBytes, 8, dataByte, 0, dataByte.Length);

                // The prefix is read as a little-endian 64-bit value and compared with the
                // Adler-32 of the remaining bytes.
                ulong fileChecksum = BitConverter.ToUInt64(fileBytes, 0);

                ulong checkSumCalcResult = adler32(dataByte, dataByte.Length);

                if (fileChecksum != checkSumCalcResult) { label9.Content = "File corrupted please re-download."; return; }

                if (dataByte.Length > ushort.MaxValue) { label9.Content = "File too large for the DME."; return; }

                flashBytePos = 0;
                // The length has already been limited to 65535 bytes, so this cast cannot
                // truncate.
                fileDataLength = (ushort)dataByte.Length;  //fileDataLength is in bytes because this is added to flashBytePos and flashBytePos counts in bytes not words (or page blocks)
                firmwareWriteInProgress = true;

                label9.Content = "AugTronic Binary file write in progress.";
                groupBox1.IsEnabled = false;

                // Only the first page is sent here; each later page is sent by the timer once its
                // acknowledgement arrives.
                SendPage();
            }
        }

        /// <summary>
        /// Adler-32 with modulus 65521 over the first len bytes: s1 is 1 plus the byte sum, and s2
        /// is the running sum of s1. For {1, 2}, s1 goes 2 then 4 and s2 goes 2 then 6, giving (6
        /// &lt;&lt; 16) | 4 = 393220.
        /// </summary>
        ulong adler32(byte[] data, int len)
        {
            ulong s1 = 1;
            ulong s2 = 0;

            for (int n = 0; n < len; n++)
            {
                s1 = (s1 + data[n]) % 65521;
                s2 = (s2 + s1) % 65521;
            }     
            return (s2 << 16) | s1;
        }

        /// <summary>
        /// Sends the next page, or reports completion once all bytes are sent. A missing handler,
        /// or one in error (for example after a "CRC" reply closed the port), aborts the upgrade
        /// and re-enables the controls.
        /// </summary>
        private void SendPage()
        {
            if (serialHandler == null || serialHandler.SerialPortError == true || firmwareWriteInProgress == false)
            {
                firmwareWriteInProgress = false;
                groupBox1.IsEnabled = true;
                return;
            }
            // For a 600-byte image: page 1 takes bytes 0–255 (600 left > 256), page 2 takes bytes
            // 256–511 (344 left), and page 3 takes bytes 512–599 (88 left) with its last 168 bytes
            // left at 255. The next call finds flashBytePos = 600 and reports success. Exactly 256
            // remaining bytes take the else branch and fill the page completely.
            if (fileDataLength > flashBytePos)
            {
                //clear array ready for next page
                for (int i = 0; i < pageWriteRequest.page.Length; i++)
                    pageWriteRequest.page[i] = 255;

                //copy bytes that will be used in this page
                if (fileDataLength - flashBytePos > 256) //can copy the whole page in this case
                {
                    int tempCounter = 0;
                    for (int i = flashBytePos; i < 256 + flashBytePos; i++)
                    {
                        pageWriteRequest.page[tempCounter] = dataByte[i];
                        tempCounter++;
                    }

                    flashBytePos += 256;
                }
                else //otherwise just copy the remaining data, the rest of the page stays padded
                {
                    int tempCounter = 0;
                    for (int i = flashBytePos; i < fileDataLength; i++)
                    {
                        pageWriteRequest.page[tempCounter] = dataByte[i];
                        tempCounter++;
                    }

                    flashBytePos = fileDataLength;
                }

                // The address is advanced only after sending, so each packet carries its own
                // page's byte address (0, 256, 512, ...). The start time is stamped for the
                // timeout check.
                serialHandler.SendPacket(InteropServices.StructToBytes(pageWriteRequest));
                pageWriteRequest.writeAddress += 256;
                pageWriteStartTime = DateTime.Now.Ticks;
            }
            else
            {
                label9.Content = "Upgrade completed successfully.";
                groupBox1.IsEnabled = true;
                firmwareWriteInProgress = false;
            }
        }

        /// <summary>
        /// A new handler is created only when none exists or the current one is in error, in which
        /// case it replaces it.
        /// </summary>
        private void button2_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.firmwareWriteInProgress)
                return;

            if (serialHandler != null)
            {
                if (serialHandler.SerialPortError == false)
                    return;
            }
           
            if (comboBox_COMPort.SelectedItem == null)
                return;
            
            if (appDisabled == true)
                return;
            
            // 19200 baud; the handler opens the port itself and records any failure in its error
            // flag instead of throwing.
            serialHandler = new AugTronicECUInteface_001(comboBox_COMPort.SelectedItem.ToString(), 19200);
        }

        /// <summary>
        /// Asks the device to enter its bootloader; with no handler the request is silently
        /// dropped.
        /// </summary>
        private void button3_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("This will place the DME into firmware update mode. Following completion of firmware update the DME must be put back in run mode to resume normal operation.", "Confirm request", System.Windows.MessageBoxButton.OKCancel) != System.Windows.MessageBoxResult.OK)
                return;
           
            if (this.firmwareWriteInProgress)
                return;
            
            if (serialHandler != null)
            {
                USARTCommandHeader_001 structData = new USARTCommandHeader_001();
                structData.packetHeader.crcHeader.startZeroByte = 0x00;
                structData.packetHeader.packetSize = (ushort)Marshal.SizeOf(structData);
                structData.commandByte = AugTronicSerialConstants_001.USART_CMD_START_BOOTLOADER;
                serialHandler.SendPacket(InteropServices.StructToBytes(structData));
            }
        }

        /// <summary>
        /// Sends a ping; any reply shows up only in the byte and packet counters on the next tick.
        /// </summary>
        private void button4_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.firmwareWriteInProgress)
                return;

            if (serialHandler != null)
            {
                USARTCommandHeader_001 structData = new USARTCommandHeader_001();
                structData.packetHeader.crcHeader.startZeroByte = 0x00;
                structData.packetHeader.packetSize = (ushort)Marshal.SizeOf(structData);
                structData.commandByte = AugTronicSerialConstants_001.USART_CMD_PING_BOOTLOADER;
                serialHandler.SendPacket(InteropServices.StructToBytes(structData));
            }
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
        }
    }
}
