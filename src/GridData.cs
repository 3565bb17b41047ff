/*
 * Holds one table of values with two axes for display, widening each series from the byte or
 * ushort array supplied into an editable int array. The constructor uses the byte array when both
 * are given and keeps references to the source arrays. Update writes the int values back into
 * those same arrays with truncating casts. Update succeeds only if each of the three series has a
 * source array whose length still matches. It handles the series in the order data, x, z and stops
 * at the first failure, so series handled earlier may already be written. The float fields are not
 * set here.
 */
using System;

public class GridData
{
    public string gridName;
    public int[] dataPointsRaw;
    private byte[] dataPointsByte;
    private ushort[] dataPointsUshort;
    public string dataPointsLabel;
    public string dataPointsValueLabel;
    public int minDataPointValueRaw;
    public int maxDataPointValueRaw;
    public float[] dataPointHumanReadableArray;
    public float dataPointScalingFactor;

    public string xStepLabel;
    public int[] xStepArrayRaw;
    private byte[] xStepArrayRawByte;
    private ushort[] xStepArrayRawUshort;
    public float[] xStepArrayHumanReadable;
    public float xStepScalingFactor;
    public int minXStepRaw;
    public int maxXStepRaw;

    public string zStepLabel;
    public int[] zStepArrayRaw;
    private byte[] zStepArrayRawByte;
    private ushort[] zStepArrayRawUshort;
    public float[] zStepArrayHumanReadable;
    public float zStepScalingFactor;
    public int minZStepRaw;
    public int maxZStepRaw;

    public float[] colourScalar;

    //must not pass in byte/ushort data values that save back into the ECU, this is just for actually displaying in the UI
    public GridData(byte[] _dataPointsByte, ushort[] _dataPointsUshort, byte[] _xStepArrayRawByte, ushort[] _xStepArrayRawUshort, byte[] _zStepArrayRawByte, ushort[] _zStepArrayRawUshort,
                    string _gridName, string _xStepLabel, string _zStepLabel, int _maxDataPointRaw, int _minDataPointRaw, int _minXStepRaw, int _maxXStepRaw, int _minZStepRaw, int _maxZStepRaw)
    {
        // Array.Copy widens byte or ushort to int; if both sources are null the int array stays
        // null.
        if (_dataPointsByte != null)
        {
            dataPointsRaw = new int[_dataPointsByte.Length];
            Array.Copy(_dataPointsByte, dataPointsRaw, dataPointsRaw.Length);
        }
        else if (_dataPointsUshort != null)
        {
            dataPointsRaw = new int[_dataPointsUshort.Length];
            Array.Copy(_dataPointsUshort, dataPointsRaw, dataPointsRaw.Length);
        }

        if (_xStepArrayRawByte != null)
        {
            xStepArrayRaw = new int[_xStepArrayRawByte.Length];
            Array.Copy(_xStepArrayRawByte, xStepArrayRaw, xStepArrayRaw.Length);
        }
        else if (_xStepArrayRawUshort != null)
        {
            xStepArrayRaw = new int[_xStepArrayRawUshort.Length];
            Array.Copy(_xStepArrayRawUshort, xStepArrayRaw, xStepArrayRaw.Length);
        }

        if (_zStepArrayRawByte != null)
        {
            zStepArrayRaw = new int[_zStepArrayRawByte.Length];
            Array.Copy(_zStepArrayRawByte, zStepArrayRaw, zStepArrayRaw.Length);
        }
        else if (_zStepArrayRawUshort != null)
        {
            zStepArrayRaw = new int[_zStepArrayRawUshort.Length];
            Array.Copy(_zStepArrayRawUshort, zStepArrayRaw, zStepArrayRaw.Length);
        }

        gridName = _gridName;
        xStepLabel = _xStepLabel;
        zStepLabel = _zStepLabel;
        // Limits are stored as given and not checked against the data. The parameter order puts
        // max before min for the data points but min before max for both axes.
        maxDataPointValueRaw = _maxDataPointRaw;
        minDataPointValueRaw = _minDataPointRaw;
        maxXStepRaw = _maxXStepRaw;
        minXStepRaw = _minXStepRaw;
        maxZStepRaw = _maxZStepRaw;
        minZStepRaw = _minZStepRaw;

        zStepArrayRawByte = _zStepArrayRawByte;
        zStepArrayRawUshort = _zStepArrayRawUshort;
        xStepArrayRawByte = _xStepArrayRawByte;
        xStepArrayRawUshort = _xStepArrayRawUshort;
        dataPointsByte = _dataPointsByte;
        dataPointsUshort = _dataPointsUshort;
    }
    
    /// <summary>
    /// Casts are unchecked, so an edited value of 300 written to a byte array becomes 44, and 70000
    /// written to a ushort array becomes 4464.
    /// </summary>
    public bool Update()
    {
        if (dataPointsByte != null)
        {
            if (dataPointsByte.Length != dataPointsRaw.Length)
                return false;

            for(int i=0; i < dataPointsRaw.Length; i++)
                dataPointsByte[i] = (byte)dataPointsRaw[i];
        }
        else if (dataPointsUshort != null)
        {
            if (dataPointsUshort.Length != dataPointsRaw.Length)
                return false;

            for(int i=0; i < dataPointsRaw.Length; i++)
                dataPointsUshort[i] = (ushort)dataPointsRaw[i];
        }
        else
        {
            // Also reached when no data source was given, which keeps the null int arrays from
            // being read.
            return false;
        }

        if (xStepArrayRawByte != null)
        {
            if (xStepArrayRawByte.Length != xStepArrayRaw.Length)
                return false;

            for(int i=0; i < xStepArrayRaw.Length; i++)
                xStepArrayRawByte[i] = (byte)xStepArrayRaw[i];
        }
        else if (xStepArrayRawUshort != null)
        {
            if (xStepArrayRawUshort.Length != xStepArrayRaw.Length)
                return false;

            for(int i=0; i < xStepArrayRaw.Length; i++)
                xStepArrayRawUshort[i] = (ushort)xStepArrayRaw[i];
        }
        else
        {
            return false;
        }

        if (zStepArrayRawByte != null)
        {
            if (zStepArrayRawByte.Length != zStepArrayRaw.Length)
                return false;

            for(int i=0; i < zStepArrayRaw.Length; i++)
                zStepArrayRawByte[i] = (byte)zStepArrayRaw[i];
        }
        else if (zStepArrayRawUshort != null)
        {
            if (zStepArrayRawUshort.Length != zStepArrayRaw.Length)
                return false;

            for (int i = 0; i < zStepArrayRaw.Length; i++)
                zStepArrayRawUshort[i] = (ushort)zStepArrayRaw[i];
        }
        else
        {
            return false;
        }

        return true;
    }

}
