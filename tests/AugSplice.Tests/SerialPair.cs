using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

/// <summary>
/// A pseudo-terminal pair made by socat in place of a serial cable: the program opens HostEnd,
/// the test plays the DME on Dme, the far end.
/// </summary>
public sealed class SerialPair : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("augsplice").FullName;
    private readonly Process socat;

    public string HostEnd { get { return Path.Combine(folder, "ttyHost"); } }
    public SerialPort Dme { get; }

    public SerialPair()
    {
        string dmeEnd = Path.Combine(folder, "ttyDme");
        socat = Process.Start("socat", "pty,raw,echo=0,link=" + HostEnd + " pty,raw,echo=0,link=" + dmeEnd);
        WaitFor(() => File.Exists(HostEnd) && File.Exists(dmeEnd));
        Dme = new SerialPort(dmeEnd, 19200, Parity.None, 8, StopBits.One);
        Dme.Open();
    }

    public static void WaitFor(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("Condition not met within 5 seconds.");
            Thread.Sleep(10);
        }
    }

    /// <summary>Reads exactly count bytes from the far end.</summary>
    public byte[] ReceiveAtDme(int count)
    {
        WaitFor(() => Dme.BytesToRead >= count);
        byte[] received = new byte[count];
        int read = 0;
        while (read < count)
            read += Dme.Read(received, read, count - read);
        return received;
    }

    public void Dispose()
    {
        Dme.Close();
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(folder, true);
    }
}
