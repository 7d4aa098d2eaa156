/*
 * Moves data between the device and the Annunciators, Defaults and Networking byte buffers.
 * RunningDevicePortReceiver parses incoming Notify frames and writes the payload into the matching
 * buffer. The receive callbacks then raise PropertyChanged for every property whose attribute
 * lists a touched index, using lookup tables built once by reflection. In the other direction,
 * OnDefaultsSet and OnNetworkingSet send the changed byte ranges and then request a read-back, so
 * the device's reply drives the notifications. Encoder-2 setters skip the local buffer and send
 * bytes straight to the device through the OnE2Default(s)Set overloads.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.Core
{
  public sealed partial class Device
  {
    /// <summary>
    /// Attribute used to decorate properties that should refresh when the Annunciators
    /// change. Takes an array of <see cref="Device.Annunciators"/> indices the attributee
    /// depends on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    private sealed class NotifyOnAnnunciatorsChangedAttribute : Attribute
    {
      public NotifyOnAnnunciatorsChangedAttribute(params int[] indices)
      {
        Indices = indices;
      }

      public int[] Indices { get; }
    }

    /// <summary>
    /// Entry i lists the names of the public properties whose NotifyOnAnnunciatorsChanged attribute
    /// includes i. For example, index 10 maps to E1Lift through E2EncodeSw plus every Current*Mode
    /// and Current*Port property that lists 10. GetProperties() with no arguments returns only
    /// public properties, so an attribute on a private property is never used.
    /// </summary>
    private static readonly string[][] annunciatorsProperties =
      Enumerable.Range(0, Annunciators.LENGTH)
      .Select(i => typeof(Device).GetProperties()
        .Select(p => new { p, a = p.GetCustomAttribute<NotifyOnAnnunciatorsChangedAttribute>() })
        .Where(a => a.a?.Indices.Contains(i) == true)
        .Select(a => a.p.Name).ToArray()).ToArray();

    /// <summary>
    /// Notifies client code that annunciators may have been received from the device.
    /// </summary>
    /// <param name="indices"></param>
    private void OnAnnunciatorsReceived(IEnumerable<int> indices)
    {
      NotifyPropertiesChanged(indices, annunciatorsProperties);
    }

    /// <summary>
    /// Fires when values in <see cref="Defaults"/> are updated; does not indicate if those
    /// changes are different from the previous values.
    /// </summary>
    public event EventHandler DefaultsChanged;

    /// <summary>
    /// Attribute used to decorate properties that should refresh when <see cref="Defaults"/>
    /// data that includes one or more indices of in their <see cref="Indices"/>
    /// property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    private sealed class NotifyOnDefaultsChangedAttribute : Attribute
    {
      public NotifyOnDefaultsChangedAttribute(params int[] indices)
      {
        Indices = indices;
      }

      public int[] Indices { get; }
    }

    /// <summary>
    /// Built the same way for Defaults. Index 12, for example, maps to E1VChipAdvisory,
    /// E1VChipRating, E1VChipFlag, E1VChipRatingNames and E1AvailableVChipFlags.
    /// </summary>
    private static readonly string[][] defaultsProperties =
      Enumerable.Range(0, Defaults.LENGTH)
      .Select(i => typeof(Device).GetProperties()
        .Select(p => new { p, a = p.GetCustomAttribute<NotifyOnDefaultsChangedAttribute>() })
        .Where(a => a.a?.Indices.Contains(i) == true)
        .Select(a => a.p.Name).ToArray()).ToArray();

    /// <summary>
    /// Notifies client code that defaults may have been received from the device.
    /// </summary>
    /// <param name="indices"></param>
    private void OnDefaultsReceived(IEnumerable<int> indices)
    {
      // Raised on every receipt, even when nothing changed, and before any property notifications.
      // The Load/Save*DefaultsAsync methods complete on the first such event after their command
      // is sent.
      DefaultsChanged?.Invoke(this, null);
      NotifyPropertiesChanged(indices, defaultsProperties);
    }

    /// <summary>
    /// Fires when values in <see cref="Networking"/> are updated; does not indicate if those
    /// changes are different from the previous values.
    /// </summary>
    public event EventHandler NetworkingChanged;

    /// <summary>
    /// Attribute used to decorate properties that should refresh when <see cref="Networking"/>
    /// data that includes one or more indices of in their <see cref="Indices"/>
    /// property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    private sealed class NotifyOnNetworkingChangedAttribute : Attribute
    {
      public NotifyOnNetworkingChangedAttribute(params int[] indices)
      {
        Indices = indices;
      }

      public int[] Indices { get; }
    }

    private static readonly string[][] networkingProperties =
      Enumerable.Range(0, Networking.LENGTH)
      .Select(i => typeof(Device).GetProperties()
        .Select(p => new { p, a = p.GetCustomAttribute<NotifyOnNetworkingChangedAttribute>() })
        .Where(a => a.a?.Indices.Contains(i) == true)
        .Select(a => a.p.Name).ToArray()).ToArray();

    /// <summary>
    /// Notifies client code that networking values may have been received from the device.
    /// </summary>
    /// <param name="indices"></param>
    private void OnNetworkingReceived(IEnumerable<int> indices)
    {
      NetworkingChanged?.Invoke(this, null);
      NotifyPropertiesChanged(indices, networkingProperties);
    }

    private void NotifyPropertiesChanged(IEnumerable<int> indices, string[][] propertiesMap)
    {
      // Distinct makes a property that maps to several received indices, such as E1Tsid from 16
      // and 17, get announced only once.
      foreach (var name in indices
        .SelectMany(i => propertiesMap[i]).Distinct())
      {
        OnPropertyChanged(name);
      }
    }

    /// <summary>
    /// Both flags are cleared when an app management port is attached. The receiver sets them on
    /// the first Defaults notify and the first Networking notify.
    /// </summary>
    private bool resetDefaultsReceived = false;
    private bool resetNetworkReceived = false;

    private async Task ResetRunningDevicePort(CancellationToken cancellationToken)
    {
      Log.Debug("Resetting management port");

      await RunningDevicePort.ResetAsync(cancellationToken);

      // Sends both requests again every 100 ms until at least one Defaults notify and one
      // Networking notify have arrived. If the token is cancelled, the awaits throw and the loop
      // ends.
      while (!(resetDefaultsReceived && resetNetworkReceived))
      {
        Log.Debug("Sending initial get defaults");
        await RunningDevicePort.SendGetDefaultsAsync(cancellationToken);
        await RunningDevicePort.SendGetNetworkingAsync(cancellationToken);
        await Task.Delay(100, cancellationToken);
      }
    }

    private void RunningDevicePortReceiver(ReadOnlySpan<byte> frame)
    {
      // Byte 0 is the packet type. For a Notify, bytes 1 and 2 form a little-endian data ID and
      // the rest is the payload; bytes 0x02, 0x03 give 0x02 | 0x03 << 8 = 0x0302.
      switch (frame[0])
      {
        case (byte)PacketType.Notify:
          if (frame.Length < 3)
          {
            Log.Warning("Notify packet too short; ignoring");
            return;
          }

          var dataId = (DataId)(frame[1] | (frame[2] << 8));
          var data = frame[3..];

          switch (dataId)
          {
            case DataId.Annunciators:
              // The payload must cover the whole Annunciators buffer and is always written from
              // offset 0.
              if (data.Length < Annunciators.Length)
              {
                Log.Warning("Notify Annunciators packet too short; ignoring");
                return;
              }

              Log.Debug("Notify Annunciators");
              Annunciators.Receive(0, data);
              break;

            case DataId.Version:
              Log.Debug("Notify Version");
              ReceiveVersion(Encoding.UTF8.GetString(data));
              break;

            // Only the exact Networking ID matches this case, so the computed address is always 0.
            case DataId.Networking:
              resetNetworkReceived = true;
              {
                var address = (int)dataId - (int)DataId.Networking;
                Log.Debug("Notify Networking[{Start}..{End}]", address, address + data.Length);
                Networking.Receive(address, data);

                // The first Networking or Defaults notify moves ConnectingToApp to App. That
                // releases callers of WaitForMode(App), including the version poll and
                // EnterAppAsync.
                if (Mode == DeviceMode.ConnectingToApp)
                {
                  Log.Information("Received initial Notify Network");
                  Mode = DeviceMode.App;
                }
              }
              break;

            // Defaults IDs form a range, and the offset from DataId.Defaults is the start address
            // in the buffer. A notify at Defaults + 64 writes its payload from byte 64, where the
            // Encoder 2 settings begin.
            case >= DataId.Defaults and < DataId.Defaults + Defaults.LENGTH:
              resetDefaultsReceived = true;
              {
                var address = (int)dataId - (int)DataId.Defaults;
                Log.Debug("Notify Defaults[{Start}..{End}]", address, address + data.Length);
                Defaults.Receive(address, data);

                if (Mode == DeviceMode.ConnectingToApp)
                {
                  Log.Information("Received initial Notify Defaults");
                  Mode = DeviceMode.App;
                }
              }
              break;

            default:
              Log.Warning("Received Notify for unknown ID {DataId}; ignoring", dataId);
              break;
          }
          break;

        case (byte)PacketType.DfuNotify:
          Log.Debug("Received {PacketType} packet; ignoring", (PacketType)frame[0]);
          break;

        default:
          Log.Warning("Received {PacketType} packet; ignoring", (PacketType)frame[0]);
          break;
      }
    }

    /// <summary>
    /// Gets the changed ranges and the whole buffer contents. Each range becomes an offset and
    /// length slice; for example, range 16..18 sends 2 bytes at index 16, the two E1Tsid bytes. One
    /// read-back request follows all the ranges. Because this is async void, errors are logged
    /// here; the first failure skips the remaining ranges and the read-back.
    /// </summary>
    private async void OnDefaultsSet(IEnumerable<Range> ranges, byte[] data)
    {
      try
      {
        foreach (var range in ranges)
        {
          var (index, byteCount) = range.GetOffsetAndLength(Defaults.Length);
          var setData = new ArraySegment<byte>(data, index, byteCount);
          await RunningDevicePort.SendSetDefaultsAsync(index, setData, managementPortCTS.Token);
        }

        await RunningDevicePort.SendGetDefaultsAsync(managementPortCTS.Token);
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Failed to set defaults on device; discarding remaining changes");
      }
    }

    /// <summary>
    /// Writes one byte at an absolute Defaults index without touching the local buffer. The
    /// getter's value and its notifications change only when the read-back notify arrives.
    /// </summary>
    private async void OnE2DefaultSet(byte index, byte data)
    {
      try
      {
        await RunningDevicePort.SendSetDefaultsAsync(index, new byte[] { data }, managementPortCTS.Token);
        await RunningDevicePort.SendGetDefaultsAsync(managementPortCTS.Token);
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Failed to set defaults on device; discarding remaining changes");
      }
    }

    /// <summary>
    /// Two-byte form, used for the port/mode pairs and for E2Tsid's low and high bytes.
    /// </summary>
    private async void OnE2DefaultsSet(byte index, byte data1, byte data2)
    {
      try
      {
        await RunningDevicePort.SendSetDefaultsAsync(index, new byte[] { data1, data2 }, managementPortCTS.Token);
        await RunningDevicePort.SendGetDefaultsAsync(managementPortCTS.Token);
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Failed to set defaults on device; discarding remaining changes");
      }
    }

    /// <summary>
    /// Three-byte form, used to write advisory, rating and flags together at 76–78.
    /// </summary>
    private async void OnE2DefaultsSet(byte index, byte data1, byte data2, byte data3)
    {
      try
      {
        await RunningDevicePort.SendSetDefaultsAsync(index, new byte[] { data1, data2, data3 }, managementPortCTS.Token);
        await RunningDevicePort.SendGetDefaultsAsync(managementPortCTS.Token);
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Failed to set defaults on device; discarding remaining changes");
      }
    }

    /// <summary>
    /// Same steps as OnDefaultsSet, applied to the Networking buffer.
    /// </summary>
    private async void OnNetworkingSet(IEnumerable<Range> ranges, byte[] data)
    {
      try
      {
        foreach (var range in ranges)
        {
          var (index, byteCount) = range.GetOffsetAndLength(Networking.Length);
          var setData = new ArraySegment<byte>(data, index, byteCount);
          await RunningDevicePort.SendSetNetworkingAsync(index, setData, managementPortCTS.Token);
        }

        await RunningDevicePort.SendGetNetworkingAsync(managementPortCTS.Token);
      }
      catch (Exception ex)
      {
        Log.Error(ex, "Failed to set Network on device; discarding remaining changes");
      }
    }
  }
}
