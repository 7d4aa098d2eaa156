/*
 * Applies a zip update package to the device. It reads the optional app.bin and fpga.bin entries,
 * switches the device into bootloader mode, and downloads each image it finds to that image's
 * fixed base address while publishing progress. It then asks the device to return to the
 * application. While this runs, Mode moves through UpdatingApp, UpdatingFpga and FinalizingUpdate.
 */
using Serilog;
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.Core
{
  public partial class Device
  {
    public UpdateProgress UpdateProgress { get; } = new UpdateProgress();

    /// <summary>
    /// Throws InvalidModeException whenever the current management port is not a bootloader port.
    /// </summary>
    private BootloadingDevicePort BootloadingDevicePort => managementPort as BootloadingDevicePort ?? throw new InvalidModeException(Mode, DeviceMode.Bootloader);

    private const uint APP_BASE_ADDRESS = 0x0200_0000;
    private const string APP_NAME = "app.bin";
    private const uint FPGA_BASE_ADDRESS = 0x0000_0000;
    private const string FPGA_NAME = "fpga.bin";

    public async Task DownloadUpdatePackageAsync(Stream stream, CancellationToken cancellationToken)
    {
      Log.Information("Reading update package");
      UpdateProgress.Reset(0, 0);
      OnPropertyChanged(nameof(UpdateProgress));

      using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
      var appEntry = archive.GetEntry(APP_NAME);
      var fpgaEntry = archive.GetEntry(FPGA_NAME);

      // A missing entry counts as 0 bytes; ZipArchiveEntry.Length is the uncompressed size.
      var appLength = (uint)(appEntry?.Length ?? 0);
      var fpgaLength = (uint)(fpgaEntry?.Length ?? 0);
      UpdateProgress.Reset(appLength, fpgaLength);
      OnPropertyChanged(nameof(UpdateProgress));

      // Returns only once Mode becomes Bootloader, which BootloadingDevicePortWorker sets after
      // the bootloader port answers a version request.
      await EnterBootloaderAsync(cancellationToken);

      Log.Information("Downloading update package");
      if (appEntry != null)
      {
        Log.Information("Downloading app update, {Length} bytes", appLength);
        Mode = DeviceMode.UpdatingApp;
        // Each reported position is written to AppDownloaded and announced through a
        // PropertyChanged for UpdateProgress.
        await BootloadingDevicePort.DownloadImageAsync(appEntry.Open(), APP_BASE_ADDRESS)
          .AsTask(cancellationToken, new Progress<uint>(position =>
          {
            UpdateProgress.AppDownloaded = position;
            OnPropertyChanged(nameof(UpdateProgress));
          }));
      }
      else
      {
        Log.Information("No app update in package");
      }

      if (fpgaEntry != null)
      {
        Log.Information("Downloading FPGA update, {Length} bytes", fpgaLength);
        Mode = DeviceMode.UpdatingFpga;
        await BootloadingDevicePort.DownloadImageAsync(fpgaEntry.Open(), FPGA_BASE_ADDRESS)
          .AsTask(cancellationToken, new Progress<uint>(position =>
          {
            UpdateProgress.FpgaDownloaded = position;
            OnPropertyChanged(nameof(UpdateProgress));
          }));
      }
      else
      {
        Log.Information("No FPGA update in package");
      }

      Log.Information("Update complete; rebooting into app");
      Mode = DeviceMode.FinalizingUpdate;
      // Runs even when the package contains neither entry, so the device still makes the round
      // trip through bootloader mode and back.
      await EnterAppAsync(cancellationToken);
    }
  }
}
