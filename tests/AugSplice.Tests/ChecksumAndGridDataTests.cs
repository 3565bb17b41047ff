/*
 * Checks two pieces of arithmetic: the word-sum checksum of packets, and how GridData.Update
 * writes edited raw values back into its source arrays.
 */
using Xunit;

public class ChecksumAndGridDataTests
{
    [Fact]
    public void CalculateLRCOnAnEvenCountIsTheTwosComplementOfTheWordSum()
    {
        // The little-endian words 0x0001 and 0x0002 sum to 3, and 0x10000 - 3 gives 0xFFFD.
        Assert.Equal(0xFFFD, InteropServices.CalculateLRC(new byte[] { 0x01, 0x00, 0x02, 0x00 }));
    }

    [Fact]
    public void GridDataUpdateWritesEditsBackCutToWidthAndNeedsEverySource()
    {
        byte[] dataPoints = { 1, 2 };
        ushort[] xSteps = { 100, 200 };
        byte[] zSteps = { 5 };
        GridData grid = new GridData(dataPoints, null, null, xSteps, zSteps, null, "Fuel", "RPM", "Load", 255, 0, 0, 65535, 0, 255);
        // Update keeps only the low bits, so 300 lands as 300 - 256 = 44 and 70000 lands as 70000
        // - 65536 = 4464.
        grid.dataPointsRaw[1] = 300;
        grid.xStepArrayRaw[0] = 70000;
        grid.zStepArrayRaw[0] = 9;

        Assert.True(grid.Update());
        Assert.Equal(new byte[] { 1, 44 }, dataPoints);
        Assert.Equal(new ushort[] { 4464, 200 }, xSteps);
        Assert.Equal(new byte[] { 9 }, zSteps);

        GridData noZSource = new GridData(dataPoints, null, null, xSteps, null, null, "Fuel", "RPM", "Load", 255, 0, 0, 65535, 0, 255);
        Assert.False(noZSource.Update());
    }
}
