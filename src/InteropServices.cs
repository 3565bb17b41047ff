/*
 * Converts between byte arrays and sequential, packed structs by pinning a managed array and
 * marshalling through its address. It also computes the 16-bit two's-complement sum that serves as
 * the packets' checksum.
 */
using System;
using System.Runtime.InteropServices;

public static class InteropServices
{
    public static byte[] StructToBytes(object sourceStruct)
    {
        int structSize = Marshal.SizeOf(sourceStruct);
        byte[] structBytes = new byte[structSize];

        GCHandle gch = GCHandle.Alloc(structBytes, GCHandleType.Pinned);
        Marshal.StructureToPtr(sourceStruct, gch.AddrOfPinnedObject(), false);
        gch.Free();

        return structBytes;
    }

    public static object BytesToStruct(byte[] bytes, Type t)
    {
        // bytes must be at least the marshalled size of t.
        GCHandle gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        object tempObject = Marshal.PtrToStructure(gch.AddrOfPinnedObject(), t);
        gch.Free();
        return tempObject;
    }

    public static object StructToStruct(object sourceStruct, Type t)
    {
        return BytesToStruct(StructToBytes(sourceStruct), t);
    }

    /// <summary>
    /// Pads an odd length with a zero byte, reads little-endian 16-bit words, sums them with
    /// wraparound and returns the negation. For {1, 0, 2} the words are 1 and 2, the sum is 3 and
    /// the result is 65533, so sum plus result wraps to 0.
    /// </summary>
    public static ushort CalculateLRC(byte[] bytes)
    {
        byte[] evenLengthBytes;
        
        if (bytes.Length % 2 != 0) //ODD
        {
            evenLengthBytes = new byte[bytes.Length + 1];
            Array.Copy(bytes, evenLengthBytes, bytes.Length);
            evenLengthBytes[evenLengthBytes.Length - 1] = 0;
        }
        else //EVEN
        {
            evenLengthBytes = bytes;
        }

        ushort[] shortArray = new ushort[evenLengthBytes.Length / 2];
        Buffer.BlockCopy(evenLengthBytes, 0, shortArray, 0, evenLengthBytes.Length);

        ushort LRC = 0;
        for (int i = 0; i < shortArray.Length; i++)
            LRC += shortArray[i];

        return (ushort)(~LRC + 1);
    }
}
