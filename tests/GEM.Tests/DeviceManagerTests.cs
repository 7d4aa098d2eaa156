/*
 * Each test attaches its own simulated unit through Bench, waits until the unit's device is in App
 * mode, and then checks how the DeviceManager lists it, loses it, updates it through the
 * bootloader, resets it or refuses a command in the wrong mode. Disposing the bench detaches the
 * unit. The events and properties the tests watch change on their own after each call, so most
 * checks poll with Bench.Until or record what the handlers saw.
 */
using System.Collections.Specialized;
using GEM.Core;
using Simulation;
using Xunit;

namespace GEM.Tests
{
  /// <summary>
  /// Units appearing, leaving and re-enumerating through their bootloader while the program runs.
  /// </summary>
  public class DeviceManagerTests
  {
    [Fact]
    public async Task UnitThatAppearsIsListedAndBecomesTheDefault()
    {
      // The manager is created and its handlers are attached before the unit exists, so the Add
      // event and the default change of the unit's arrival are both caught.
      var manager = new DeviceManager();
      var added = new List<Device>();
      var defaultChanged = 0;
      manager.CollectionChanged += (sender, args) =>
      {
        // Any action other than Add fails the test from inside the handler.
        Assert.Equal(NotifyCollectionChangedAction.Add, args.Action);
        added.AddRange(args.NewItems.Cast<Device>());
      };
      manager.DefaultDeviceChanged += (sender, args) => defaultChanged++;

      using var bench = await Bench.ConnectAsync(manager);

      var device = Assert.Single(manager);
      Assert.Equal(new[] { device }, added);
      Assert.Equal(1, defaultChanged);
      // The id is the serial read as hexadecimal: the serial "00000000000F" gives id 15.
      Assert.Equal(Convert.ToInt64(bench.SerialNumber, 16), device.Id);
      // An empty serial and the id 0 both give the default device, which is this unit.
      Assert.Same(device, manager.GetDeviceBySerialNumber(""));
      Assert.Same(device, manager.GetDeviceBySerialNumber(0));
      // Lookup by serial ignores the case of the hex digits.
      Assert.Same(device, manager.GetDeviceBySerialNumber(bench.SerialNumber.ToLowerInvariant()));
      Assert.Same(device, manager.GetDeviceBySerialNumber(device.Id));
      Assert.Equal(DeviceExistence.App, device.Existence);
      // The second app serial port is named later than the App mode that ConnectAsync waits for,
      // so it is polled.
      await Bench.Until(() => device.AppSerial2PortName != null);
      Assert.StartsWith("COM", device.AppManagementPortName);

      // A serial of no present unit, text that is not hex and an unknown id each give a device
      // with Id 0 in Disconnected mode, not null.
      foreach (var unknown in new[] { manager.GetDeviceBySerialNumber("000000000001"), manager.GetDeviceBySerialNumber("not a serial"), manager.GetDeviceBySerialNumber(1) })
      {
        Assert.Equal(0, unknown.Id);
        Assert.Equal(DeviceMode.Disconnected, unknown.Mode);
      }
    }

    [Fact]
    public async Task UnitWhosePortsLeaveIsDisconnectedButStaysListed()
    {
      using var bench = await Bench.ConnectAsync();
      var device = bench.Device;

      bench.Unit.Detach();

      await Bench.Until(() => device.Mode == DeviceMode.Disconnected && device.AppManagementPortName == null);
      // After the ports leave, the lookup still returns the same Device object.
      Assert.Same(device, bench.Device);
    }

    [Fact]
    public async Task UpdatePackageGoesThroughTheBootloaderAndBackToApp()
    {
      using var bench = await Bench.ConnectAsync();
      var app = new byte[5000];
      var fpga = new byte[2100];
      Random.Shared.NextBytes(app);
      Random.Shared.NextBytes(fpga);
      var package = Bench.UpdatePackage(app, fpga);
      var modes = new List<DeviceMode>();
      // Mode changes may be raised off the test thread, so the list is locked while it is filled.
      bench.Device.PropertyChanged += (sender, args) =>
      {
        if (args.PropertyName == nameof(Device.Mode))
        {
          lock (modes) modes.Add(bench.Device.Mode);
        }
      };
      using var cts = new CancellationTokenSource(20_000);

      await bench.Device.DownloadUpdatePackageAsync(package, cts.Token);

      Assert.Equal(DeviceMode.App, bench.Device.Mode);
      // The progress reports the byte length of each image: 5000 and 2100 here.
      Assert.Equal((5000u, 2100u), (bench.Device.UpdateProgress.AppLength, bench.Device.UpdateProgress.FpgaLength));
      Assert.Equal(app, File.ReadAllBytes(Path.Combine(bench.Unit.ImageFolder, "app.bin")));
      Assert.Equal(fpga, File.ReadAllBytes(Path.Combine(bench.Unit.ImageFolder, "fpga.bin")));
      // The app image is written before the FPGA image.
      Assert.True(modes.IndexOf(DeviceMode.UpdatingApp) < modes.IndexOf(DeviceMode.UpdatingFpga));
      Assert.False(bench.Unit.InBootloader);
    }

    [Fact]
    public async Task PackageThatIsNoZipFailsBeforeTheBootloader()
    {
      using var bench = await Bench.ConnectAsync();

      // A hundred zero bytes are no zip, so reading the package fails, and the mode stays App.
      await Assert.ThrowsAnyAsync<InvalidDataException>(() =>
        bench.Device.DownloadUpdatePackageAsync(new MemoryStream(new byte[100]), CancellationToken.None));
      Assert.Equal(DeviceMode.App, bench.Device.Mode);
    }

    [Fact]
    public async Task FpgaResetCompletesInApp()
    {
      using var bench = await Bench.ConnectAsync();
      using var cts = new CancellationTokenSource(5000);

      await bench.Device.ResetFpgaAsync(cts.Token);

      Assert.Equal(DeviceMode.App, bench.Device.Mode);
    }

    [Fact]
    public async Task AppOnlyCommandInTheBootloaderFailsWithTheModes()
    {
      using var bench = await Bench.ConnectAsync();
      using var cts = new CancellationTokenSource(5000);
      await bench.Device.EnterBootloaderAsync(cts.Token);

      // SaveUserDefaultsAsync is refused while the unit is in the bootloader.
      var error = await Assert.ThrowsAsync<InvalidModeException>(() => bench.Device.SaveUserDefaultsAsync(cts.Token, true));

      Assert.Equal((DeviceMode.Bootloader, DeviceMode.App), (error.Current, error.Expected));
      // The unit returns to App mode before the bench detaches it.
      await bench.Device.EnterAppAsync(cts.Token);
    }
  }
}
