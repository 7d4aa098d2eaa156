namespace GEM.Core
{
  /// <summary>
  /// Bytes written of the app and FPGA images of the firmware update under way.
  /// </summary>
  public sealed class UpdateProgress
  {
    public uint AppLength { get; private set; }

    public uint FpgaLength { get; private set; }

    public uint AppDownloaded { get; set; }

    public uint FpgaDownloaded { get; set; }

    /// <summary>
    /// The part of both images written, from 0 to 1.
    /// </summary>
    public double OverallProgress
    {
      get
      {
        var total = (double)AppLength + FpgaLength;
        return total == 0 ? 0 : (AppDownloaded + FpgaDownloaded) / total;
      }
    }

    public void Reset(uint appLength, uint fpgaLength)
    {
      AppLength = appLength;
      FpgaLength = fpgaLength;
      AppDownloaded = 0;
      FpgaDownloaded = 0;
    }
  }
}
