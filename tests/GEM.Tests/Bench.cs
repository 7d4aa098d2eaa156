using System.IO.Compression;
using System.Runtime.CompilerServices;
using GEM.Core;
using Simulation;
using Xunit;

// The simulated units and the device managers that watch them are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GEM.Tests
{
  /// <summary>
  /// A simulated unit of its own, attached for one test and found by a device manager.
  /// </summary>
  internal sealed class Bench : IDisposable
  {
    /// <summary>
    /// Keeps the app's unit names and logs of the test run out of the user's settings folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestSettingsDirectory() =>
      Environment.SetEnvironmentVariable("GEM_SETTINGS_DIRECTORY", Path.Combine(Path.GetTempPath(), "gem-tests-settings"));

    private Bench(DeviceManager manager)
    {
      SerialNumber = Random.Shared.NextInt64(1, 1L << 48).ToString("X12");
      Manager = manager;
      Unit = SimulatedUnit.Attach(SerialNumber);
    }

    public string SerialNumber { get; }

    public SimulatedUnit Unit { get; }

    public DeviceManager Manager { get; }

    public Device Device => Manager.GetDeviceBySerialNumber(SerialNumber);

    /// <summary>
    /// Attaches a unit and waits until its device runs its app and has read the unit's
    /// networking (MAC) and defaults (connection 3 is Serial 1).
    /// </summary>
    public static async Task<Bench> ConnectAsync(DeviceManager manager = null)
    {
      var bench = new Bench(manager ?? new DeviceManager());
      await Until(() => bench.Device.Mode == DeviceMode.App && bench.Device.MAC1 != 0 && bench.Device.E1Port3 == EncoderUART.Serial1);
      return bench;
    }

    public static async Task Until(Func<bool> condition, int milliseconds = 5000)
    {
      var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
      while (!condition())
      {
        Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition");
        await Task.Delay(20);
      }
    }

    /// <summary>
    /// A zip holding the app and FPGA images.
    /// </summary>
    public static MemoryStream UpdatePackage(byte[] app, byte[] fpga)
    {
      var package = new MemoryStream();
      using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
      {
        using (var entry = zip.CreateEntry("app.bin").Open()) entry.Write(app);
        using (var entry = zip.CreateEntry("fpga.bin").Open()) entry.Write(fpga);
      }
      package.Position = 0;
      return package;
    }

    public void Dispose() => Unit.Detach();
  }
}
