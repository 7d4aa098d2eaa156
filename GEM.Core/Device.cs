using Serilog;
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.Core
{
  public sealed partial class Device: IDisposable, INotifyPropertyChanged
  {
    /// <summary>
    /// Upper-case hexadecimal digit table, indexed by nibble value 0 to 15.
    /// </summary>
    public const string Hex = "0123456789ABCDEF";

    /// <summary>
    /// Notifies when a property has changed
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Notifies when the Mode is changed
    /// </summary>
    private event EventHandler ModeChanged;

    /// <summary>
    /// The port currently used to manage the device
    /// </summary>
    private IDisposable managementPort;

    /// <summary>
    /// Cancels the workers of the management port
    /// </summary>
    private CancellationTokenSource managementPortCTS = new CancellationTokenSource();

    /// <summary>
    /// The three register blocks each own a byte buffer; their callbacks push change notifications
    /// back into this class.
    /// </summary>
    private readonly Annunciators Annunciators;
    private readonly Networking Networking;
    private readonly Defaults Defaults;

    /// <summary>
    /// Throws rather than returning null, so any app-only command issued in another mode fails with
    /// the current and expected modes.
    /// </summary>
    private RunningDevicePort RunningDevicePort => managementPort as RunningDevicePort ?? throw new InvalidModeException(Mode, DeviceMode.App);

    internal Device(long id, DeviceExistence existence)
    {
      Annunciators = new Annunciators(OnAnnunciatorsReceived);
      Networking = new Networking(OnNetworkingReceived, OnNetworkingSet);
      Defaults = new Defaults(OnDefaultsReceived, OnDefaultsSet);
      Id = id;
      Existence = existence;

      // Version poll worker. It runs for the device's lifetime and is stopped only by cancelling
      // managementPortCTS at Dispose.
      Task.Run(async () =>
      {
        var cancellationToken = managementPortCTS.Token;

        while (!cancellationToken.IsCancellationRequested)
        {
          try
          {
            // The one-second delay comes before the mode wait, so even a failing poll repeats at
            // most once per second.
            await Task.Delay(1_000);
            // Blocks while the device is in bootloader or disconnected, so version requests are
            // only sent to the running app port.
            await WaitForMode(DeviceMode.App, cancellationToken);
            await RunningDevicePort.SendGetVersionAsync(cancellationToken);
          }
          catch (Exception ex)
          {
            // Every failure, including a detached port, is swallowed so the poll loop keeps going
            // until the device is disposed.
            Log.Debug(ex, "Exception in version poll worker");
          }
        }
      }, managementPortCTS.Token);
    }

    /// <summary>
    /// Stops managing the current management port.
    /// </summary>
    internal void StopManagementPort()
    {
      // PortType.Unknown falls into the default branch, which only sets Mode to Disconnected.
      SwitchManagementPort(null, PortType.Unknown);
    }

    /// <summary>
    /// Replaces the management port
    /// </summary>
    /// <param name="serialDevice">The new serial device; or <code>null</code> to disconnect the management port.</param>
    /// <param name="portType">The new port type; or <code>PortType.Unknown</code> if <paramref name="serialDevice"/> is <code>null</code>.</param>
    internal void SwitchManagementPort(Windows.Devices.SerialCommunication.SerialDevice serialDevice, PortType portType)
    {
      if (serialDevice != null)
      {
        Log.Information("Switching management port (new port type {PortType}); stopping old management port task", portType);
      }
      else
      {
        Log.Information("Disconnecting management port; stopping old management port task");
      }

      // Builds the continuation for a port's worker task. It logs how the task ended and then
      // disposes that particular port.
      Action<Task> CleanupFactory(IDisposable port)
      {
        return (antecedent) =>
        {
          if (antecedent.IsCanceled)
          {
            Log.Debug(antecedent.Exception, "Management port task stopped due to request");
          }
          else if (antecedent.IsFaulted)
          {
            // A fault counts as a detach only when every inner exception is
            // ERROR_OPERATION_ABORTED; any other exception is logged as an error.
            if (antecedent.Exception.InnerExceptions.Any(ex => ex.HResult != unchecked((int)0x800703E3))) // ERROR_OPERATION_ABORTED (port was detached)
            {
              Log.Error(antecedent.Exception, "Management port task had unhandled exception");
            }
            else
            {
              Log.Debug(antecedent.Exception, "Management port task stopped due to port detach");
            }
          }
          else
          {
            Log.Debug("Management port task stopped with status {Status}", antecedent.Status);
          }

          // Disposes the port captured when the continuation was built, which may no longer be the
          // current one in managementPort.
          port?.Dispose();
        };
      }

      switch (portType)
      {
        case PortType.AppManagement:
          // Mode is set before the port is created, so WaitForMode(App) callers keep waiting until
          // the first Notify Networking or Defaults frame arrives.
          Mode = DeviceMode.ConnectingToApp;
          // Cleared so that ResetRunningDevicePort keeps polling until both blocks have been seen
          // on this new connection.
          resetDefaultsReceived = false;
          resetNetworkReceived = false;
          managementPort = new RunningDevicePort(serialDevice, RunningDevicePortReceiver, managementPortCTS.Token);
          RunningDevicePort.ReceiveWorkerTask.ContinueWith(CleanupFactory(managementPort));
          // Not awaited; this runs in the background and re-sends get requests every 100 ms until
          // both Notify replies have come in.
          ResetRunningDevicePort(managementPortCTS.Token);
          break;

        case PortType.Bootloader:
          Mode = DeviceMode.ConnectingToBootloader;
          managementPort = new BootloadingDevicePort(serialDevice);
          // The worker switches Mode to Bootloader once the device answers a version request, then
          // stays alive until cancellation.
          BootloadingDevicePortWorker(managementPortCTS.Token)
            .ContinueWith(CleanupFactory(managementPort));
          break;

        default:
          // The old managementPort reference is not cleared here, so the
          // Running/BootloadingDevicePort accessors can still resolve to it.
          Mode = DeviceMode.Disconnected;
          break;
      }
    }

    /// <summary>
    /// Notifies when a property has changed
    /// </summary>
    /// <param name="name">The name of the property, defaulting to the name of the caller</param>
    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Private backing for <see cref="Id"/>
    /// </summary>
    private long _id;

    /// <summary>
    /// Unique ID for device,as set by the application and managed by
    /// <see cref="Device"/> for convenience; all devices compare as
    /// equal if they do not have an ID yet.
    /// </summary>
    public long Id
    {
      get
      {
        return _id;
      }
      internal set
      {
        // Write-once: zero means "unset", so assigning zero never locks the value, and a second
        // non-zero assignment throws.
        if (_id != 0)
        {
          throw new InvalidOperationException("Id has already been set");
        }

        _id = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Advertised level of support by the underlying port
    /// </summary>
    public DeviceExistence Existence { get; private set; }

    /// <summary>
    /// Promotes the device's <see cref="Existence"/> state to <paramref name="newExistence"/>
    /// unless it's already at more than that level.
    /// </summary>
    /// <param name="newExistence"></param>
    internal void Promote(DeviceExistence newExistence)
    {
      // Only upgrades; a lower or equal level is ignored silently and raises no notification.
      if (Existence < newExistence)
      {
        Log.Information("Device promoted to {Existence}", newExistence);
        Existence = newExistence;
        OnPropertyChanged(nameof(Existence));
      }
    }

    /// <summary>
    /// Private backing for <see cref="Mode"/>
    /// </summary>
    private DeviceMode _mode = DeviceMode.Disconnected;

    /// <summary>
    /// The device mode; i.e. the kind of commands it can accept
    /// </summary>
    public DeviceMode Mode
    {
      get
      {
        return _mode;
      }
      private set
      {
        // Runs on every assignment, even when the value is unchanged, so ModeChanged waiters
        // re-check their condition each time.
        Log.Information("Mode is now {NewMode} (was {OldMode})", value, _mode);
        _mode = value;
        // ModeChanged is raised before PropertyChanged, so internal waiters are resumed before UI
        // listeners see the change.
        ModeChanged?.Invoke(this, null);
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Private backing for <see cref="AppManagementPortName"/>
    /// </summary>
    private string _appManagementPortName;

    /// <summary>
    /// The name of the currently connected application management serial port, or <code>null</code>
    /// if the application management port is not connected.
    /// </summary>
    public string AppManagementPortName
    {
      get
      {
        return _appManagementPortName;
      }
      internal set
      {
        _appManagementPortName = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Private backing for <see cref="AppSerial1PortName"/>
    /// </summary>
    private string _appSerial1PortName;

    /// <summary>
    /// The name of the currently connected application serial1 port, or <code>null</code>
    /// if the application serial1 port is not connected.
    /// </summary>
    public string AppSerial1PortName
    {
      get
      {
        return _appSerial1PortName;
      }
      internal set
      {
        _appSerial1PortName = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Private backing for <see cref="AppSerial2PortName"/>
    /// </summary>
    private string _appSerial2PortName;

    /// <summary>
    /// The name of the currently connected application serial2 port, or <code>null</code>
    /// if the application serial2 port is not connected.
    /// </summary>
    public string AppSerial2PortName
    {
      get
      {
        return _appSerial2PortName;
      }
      internal set
      {
        _appSerial2PortName = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Private backing for <see cref="BootloaderPortName"/>
    /// </summary>
    private string _bootloaderPortName;

    /// <summary>
    /// The name of the currently connected bootloader management serial port, or <code>null</code>
    /// if the bootloader port is not connected.
    /// </summary>
    public string BootloaderPortName
    {
      get
      {
        return _bootloaderPortName;
      }
      internal set
      {
        _bootloaderPortName = value;
        OnPropertyChanged();
      }
    }

    /// <summary>
    /// Web defaults use case-insensitive camelCase, so JSON keys such as "app" or "fpga" bind to
    /// the record's properties.
    /// </summary>
    private static readonly JsonSerializerOptions versionSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    private record VersionResponse(string App, string Bootloader, string Bl2, string Fpga);

    public string AppVersion { get; private set; }

    public string BootloaderVersion { get; private set; }

    public string FpgaVersion { get; private set; }

    /// <summary>
    /// Instruct the device to enter application mode
    /// </summary>
    /// <param name="cancellationToken">Used to abort the operation; optional</param>
    public async Task EnterAppAsync(CancellationToken cancellationToken)
    {
      try
			{
        // Throws InvalidModeException when no bootloader port is active; the catch below treats
        // that as already being in app mode.
        await BootloadingDevicePort.SendExitDfuModeAsync(cancellationToken);
			}
      catch (OperationCanceledException)
			{
        throw;
      }
			catch (Exception)
			{
        // If the port already entered app mode (e.g. due
        // to the user manually rebooting), we'll get this
        // exception trying to send this. Ignore it.
      }

      // Returns immediately if the mode is already App. Otherwise it waits for the next
      // ModeChanged that reaches App.
      await WaitForMode(DeviceMode.App, cancellationToken);
    }

    /// <summary>
    /// Instruct the device to enter bootloader mode
    /// </summary>
    /// <param name="cancellationToken">Used to abort the operation; optional</param>
    public async Task EnterBootloaderAsync(CancellationToken cancellationToken)
    {
      try
			{
        await RunningDevicePort.SendEnterDfuModeAsync(cancellationToken);
      }
      catch (OperationCanceledException)
			{
        throw;
      }
      catch (Exception)
			{
        // If the port already entered bootloader mode (e.g. due
        // to an update in progress or the user manually rebooting),
        // we'll get this exception trying to send this. Ignore it.
      }

      await WaitForMode(DeviceMode.Bootloader, cancellationToken);
    }

    /// <summary>
    /// Subscribes before checking Mode so that a change happening between the check and the await
    /// cannot be missed.
    /// </summary>
    private async Task WaitForMode(DeviceMode mode, CancellationToken cancellationToken)
    {
      var signal = new TaskCompletionSource();
      void callback(object sender, EventArgs e)
      {
        if (Mode == mode)
        {
          // TrySetResult is used because the mode can reach the target value several times before
          // the handler is removed.
          signal.TrySetResult();
        }
      }

      ModeChanged += callback;

      try
      {
        if (Mode != mode)
        {
          // Cancellation faults the wait with OperationCanceledException; the registration is
          // disposed as soon as the wait ends.
          using var registration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));
          await signal.Task;
        }
      }
      finally
      {
        ModeChanged -= callback;
      }
    }

    /// <summary>
    /// Instructs the device FPGA to reset
    /// </summary>
    /// <param name="cancellationToken">Used to abort the operation; optional</param>
    public async Task ResetFpgaAsync(CancellationToken cancellationToken)
    {
      switch (Mode)
      {
        case DeviceMode.Bootloader:
        case DeviceMode.UpdatingApp:
        case DeviceMode.UpdatingFpga:
        case DeviceMode.FinalizingUpdate:
          await BootloadingDevicePort.SendFpgaResetAsync(cancellationToken);
          break;

        // During connection the app port exists but its handshake is unfinished, so the reset
        // waits for App mode first.
        case DeviceMode.ConnectingToApp:
          await EnterAppAsync(cancellationToken);
          await RunningDevicePort.SendFpgaResetAsync(cancellationToken);
          break;

        case DeviceMode.App:
          await RunningDevicePort.SendFpgaResetAsync(cancellationToken);
          break;

        // In Disconnected or ConnectingToBootloader, EnterBootloaderAsync throws
        // InvalidModeException unless an app port is attached.
        default:
          await EnterBootloaderAsync(cancellationToken);
          await BootloadingDevicePort.SendFpgaResetAsync(cancellationToken);
          break;
      }
    }

    private void ReceiveVersion(string raw)
    {
      Log.Debug("Received version string {Version}", raw);

      // Throws JsonException on malformed text; a JSON null yields a null info, so all three
      // versions become "XX".
      var info = JsonSerializer.Deserialize<VersionResponse>(raw, versionSerializerOptions);

      AppVersion = info?.App ?? "XX";
      OnPropertyChanged(nameof(AppVersion));

      // A "bl2" field takes priority over "bootloader"; "XX" is used only when both are missing.
      BootloaderVersion = info?.Bl2 ?? info?.Bootloader ?? "XX";
      OnPropertyChanged(nameof(BootloaderVersion));

      FpgaVersion = info?.Fpga ?? "XX";
      OnPropertyChanged(nameof(FpgaVersion));
    }

    /// <summary>
    /// Serilog enricher for Device Id
    /// </summary>
    private object LogContext => new
    {
      Id,
      Mode,
      AppVersion,
      BootloaderVersion,
      FpgaVersion
    };

    /// <summary>
    /// Gets the context-specific Serilog logger
    /// </summary>
    private ILogger Log => Serilog.Log.ForContext<Device>().ForContext("Device", LogContext, true);

    #region IDisposable

    /// <summary>
    /// Tracks whether the object has been disposed
    /// </summary>
    private bool disposedValue;

    /// <summary>
    /// Cancelling the token stops the version poll and port workers, but managementPort itself is
    /// not disposed here.
    /// </summary>
    private void Dispose(bool disposing)
    {
      if (!disposedValue)
      {
        if (disposing)
        {
          managementPortCTS?.Cancel();
          managementPortCTS?.Dispose();
        }

        managementPortCTS = null;
        disposedValue = true;
      }
    }

    /// <summary>
    /// Performs the standard object Dispose() pattern
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion IDisposable
  }
}
