using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;

namespace GEM.Core
{
  /// <summary>
  /// Finds the units on the USB serial ports and hands their management and bootloader ports to
  /// their <see cref="Device"/>. A unit stays listed once seen, disconnected while its ports are
  /// gone.
  /// </summary>
  public sealed class DeviceManager : IEnumerable<Device>, INotifyCollectionChanged
  {
    // USB identity of the units: the app's ports are interfaces 0 (management), 2 and 4 (serial
    // 1 and 2); the bootloader has one port. The serial number follows the hardware id.
    private const string VID = "1209";
    private const string APP_PID = "C0A1";
    private const string BOOTLOADER_PID = "C0A2";

    private static readonly Regex portIdPattern = new Regex(
      @"USB#VID_(?<vid>[0-9A-F]{4})&PID_(?<pid>[0-9A-F]{4})(&MI_(?<mi>[0-9A-F]{2}))?#(?<serial>[0-9A-F]{12})#", RegexOptions.IgnoreCase);

    private static readonly Regex portNamePattern = new Regex(@"\((?<name>[^()]+)\)\s*$");

    private readonly List<Device> devices = new List<Device>();
    private readonly Dictionary<string, (Device Device, PortType PortType)> ports = new Dictionary<string, (Device, PortType)>();
    private readonly Device placeholder = new Device(0, DeviceExistence.None);
    private readonly DeviceWatcher watcher;

    public DeviceManager()
    {
      watcher = DeviceInformation.CreateWatcher(SerialDevice.GetDeviceSelector());
      watcher.Added += Watcher_Added;
      watcher.Removed += Watcher_Removed;
      watcher.Start();
    }

    /// <summary>
    /// Raised with <see cref="NotifyCollectionChangedAction.Add"/> when a unit is first seen.
    /// </summary>
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    /// <summary>
    /// Raised when the unit that a blank serial number or 0 stands for changes.
    /// </summary>
    public event EventHandler DefaultDeviceChanged;

    /// <summary>
    /// Whether the text is a serial number: 12 hexadecimal digits.
    /// </summary>
    public static bool IsValidSerialNumber(string serialNumber)
    {
      return serialNumber?.Length == 12 && long.TryParse(serialNumber, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// The unit with that hexadecimal serial number; a blank one means the default unit.
    /// </summary>
    public Device GetDeviceBySerialNumber(string serialNumber)
    {
      if (string.IsNullOrWhiteSpace(serialNumber))
      {
        return GetDeviceBySerialNumber(0);
      }
      return IsValidSerialNumber(serialNumber)
        ? GetDeviceBySerialNumber(long.Parse(serialNumber, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture))
        : placeholder;
    }

    /// <summary>
    /// The unit with that serial number, or the default unit (the first one seen) for 0; a
    /// disconnected placeholder with <see cref="Device.Id"/> 0 when there is none.
    /// </summary>
    public Device GetDeviceBySerialNumber(long serialNumber)
    {
      lock (devices)
      {
        return devices.FirstOrDefault(device => serialNumber == 0 || device.Id == serialNumber) ?? placeholder;
      }
    }

    public IEnumerator<Device> GetEnumerator()
    {
      lock (devices)
      {
        return devices.ToList().GetEnumerator();
      }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    private async void Watcher_Added(DeviceWatcher sender, DeviceInformation deviceInformation)
    {
      try
      {
        var match = portIdPattern.Match(deviceInformation.Id);
        if (!match.Success || !match.Groups["vid"].Value.Equals(VID, StringComparison.OrdinalIgnoreCase))
        {
          return;
        }

        var pid = match.Groups["pid"].Value.ToUpperInvariant();
        var portType = pid == BOOTLOADER_PID ? PortType.Bootloader
          : pid != APP_PID ? PortType.Unknown
          : match.Groups["mi"].Value switch
          {
            "00" => PortType.AppManagement,
            "02" => PortType.AppSerial1,
            "04" => PortType.AppSerial2,
            _ => PortType.Unknown
          };
        if (portType == PortType.Unknown)
        {
          return;
        }

        var serialNumber = long.Parse(match.Groups["serial"].Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        Device device;
        bool isNew, isDefault;
        lock (devices)
        {
          device = devices.FirstOrDefault(d => d.Id == serialNumber);
          isNew = device == null;
          if (isNew)
          {
            device = new Device(serialNumber, DeviceExistence.None);
            devices.Add(device);
          }
          isDefault = devices[0] == device;
          ports[deviceInformation.Id] = (device, portType);
        }

        Log.Information("Unit {SerialNumber:X12} port {PortType} appeared: {Name}", serialNumber, portType, deviceInformation.Name);
        if (isNew)
        {
          CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, device));
          if (isDefault)
          {
            DefaultDeviceChanged?.Invoke(this, EventArgs.Empty);
          }
        }

        device.Promote(portType == PortType.Bootloader ? DeviceExistence.Bootloader : DeviceExistence.App);
        var portName = portNamePattern.Match(deviceInformation.Name);
        SetPortName(device, portType, portName.Success ? portName.Groups["name"].Value : deviceInformation.Name);

        if (portType == PortType.AppManagement || portType == PortType.Bootloader)
        {
          var serialDevice = await SerialDevice.FromIdAsync(deviceInformation.Id);
          if (serialDevice == null)
          {
            Log.Warning("Could not open port {Id}", deviceInformation.Id);
            return;
          }
          device.SwitchManagementPort(serialDevice, portType);
        }
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Exception handling the port {Id} that appeared", deviceInformation.Id);
      }
    }

    private void Watcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInformationUpdate)
    {
      (Device Device, PortType PortType) port;
      lock (devices)
      {
        if (!ports.Remove(deviceInformationUpdate.Id, out port))
        {
          return;
        }
      }

      Log.Information("Unit {SerialNumber:X12} port {PortType} left", port.Device.Id, port.PortType);
      SetPortName(port.Device, port.PortType, null);
      if (port.PortType == PortType.AppManagement || port.PortType == PortType.Bootloader)
      {
        port.Device.StopManagementPort();
      }
    }

    private static void SetPortName(Device device, PortType portType, string name)
    {
      switch (portType)
      {
        case PortType.AppManagement:
          device.AppManagementPortName = name;
          break;

        case PortType.AppSerial1:
          device.AppSerial1PortName = name;
          break;

        case PortType.AppSerial2:
          device.AppSerial2PortName = name;
          break;

        case PortType.Bootloader:
          device.BootloaderPortName = name;
          break;
      }
    }
  }
}
