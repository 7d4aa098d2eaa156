using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.Core
{
  public partial class Device
  {
    #region Networking

    /// <summary>
    /// Device MAC address
    /// </summary>
    [NotifyOnNetworkingChanged(0)]
    public byte MAC1
    {
      get => Networking[0];
      set => Networking[0] = value;

    }

    /// <summary>
    /// Device MAC address
    /// </summary>
    [NotifyOnNetworkingChanged(1)]
    public byte MAC2
    {
      get => Networking[1];
      set => Networking[1] = value;

    }

    /// <summary>
    /// Device MAC address
    /// </summary>
    [NotifyOnNetworkingChanged(2)]
    public byte MAC3
    {
      get => Networking[2];
      set => Networking[2] = value;

    }

    /// <summary>
    /// Device MAC address
    /// </summary>
    [NotifyOnNetworkingChanged(3)]
    public byte MAC4
    {
      get => Networking[3];
      set => Networking[3] = value;

    }

    /// <summary>
    /// Device MAC address
    /// </summary>
    [NotifyOnNetworkingChanged(4)]
    public byte MAC5
    {
      get => Networking[4];
      set => Networking[4] = value;

    }

    /// <summary>
    /// Device MAC address
    /// </summary>
    [NotifyOnNetworkingChanged(5)]
    public byte MAC6
    {
      get => Networking[5];
      set => Networking[5] = value;

    }
    /// <summary>
    /// Device IP address
    /// </summary>
    [NotifyOnNetworkingChanged(6)]
    public int UnitIP1
    {
      get => Networking[6];
      set => Networking[6] = (byte)value;

    }
    /// <summary>
    /// Device IP address
    /// </summary>
    [NotifyOnNetworkingChanged(7)]
    public int UnitIP2
    {
      get => Networking[7];
      set => Networking[7] = (byte)value;

    }
    /// <summary>
    /// Device IP address
    /// </summary>
    [NotifyOnNetworkingChanged(8)]
    public int UnitIP3
    {
      get => Networking[8];
      set => Networking[8] = (byte)value;

    }
    /// <summary>
    /// Device IP address
    /// </summary>
    [NotifyOnNetworkingChanged(9)]
    public int UnitIP4
    {
      get => Networking[9];
      set => Networking[9] = (byte)value;

    }

    /// <summary>
    /// CIDR
    /// </summary>
    [NotifyOnNetworkingChanged(10)]
    public int CIDR
    {
      get => Networking[10];
      set => Networking[10] = (byte)value;

    }

    /// <summary>
    /// Device IP gateway
    /// </summary>
    [NotifyOnNetworkingChanged(11)]
    public int UnitGate1
    {
      get => Networking[11];
      set => Networking[11] = (byte)value;

    }
    /// <summary>
    /// Device IP gateway
    /// </summary>
    [NotifyOnNetworkingChanged(12)]
    public int UnitGate2
    {
      get => Networking[12];
      set => Networking[12] = (byte)value;

    }
    /// <summary>
    /// Device IP gateway
    /// </summary>
    [NotifyOnNetworkingChanged(13)]
    public int UnitGate3
    {
      get => Networking[13];
      set => Networking[13] = (byte)value;

    }
    /// <summary>
    /// Device IP gateway
    /// </summary>
    [NotifyOnNetworkingChanged(14)]
    public int UnitGate4
    {
      get => Networking[14];
      set => Networking[14] = (byte)value;

    }

    /// <summary>
    /// Confidence Port #1. Used for sending packets
    /// </summary>
    [NotifyOnNetworkingChanged(15, 16)]
    public int NetP1
    {
      // Port number is little-endian across bytes 15–16; for example, 5000 is stored as 0x88,
      // 0x13.
      get => Networking[15] | (Networking[16] << 8);
      set
      {
        // Keeps the two ports distinct: when they collide, NetP2 is moved to NetP2 + 1, wrapping
        // 0xFFFF round to 0.
        if (value == NetP2)
        {
          if (NetP2 == 0xFFFF)
          {
            Networking.Set(17, new byte[2]);
          }
          else
          {
            Networking.Set(17, new byte[] { (byte)((NetP2 + 1) & 0xFF), (byte)((NetP2 + 1) >> 8) });
          }
        }

        Networking.Set(15, new byte[] { (byte)(value & 0xFF), (byte)(value >> 8) });
      }
    }

    /// <summary>
    /// Confidence Port #2. Used for receiving packets
    /// </summary>
    [NotifyOnNetworkingChanged(17, 18)]
    public int NetP2
    {
      get => Networking[17] | (Networking[18] << 8);
      set
      {
        // Same collision rule in the other direction: NetP1 is bumped by one, wrapping 0xFFFF
        // round to 0.
        if (value == NetP1)
        {
          if (NetP1 == 0xFFFF)
          {
            Networking.Set(15, new byte[2]);
          }
          else
          {
            Networking.Set(15, new byte[] { (byte)((NetP1 + 1) & 0xFF), (byte)((NetP1 + 1) >> 8) });
          }
        }

        Networking.Set(17, new byte[] { (byte)(value & 0xFF), (byte)(value >> 8) });
      }
    }

    /// <summary>
    /// When enabled, use DHCP to acquire IP (see <see cref="AcquireNetworkAsync"/>).
    /// </summary>
    [NotifyOnNetworkingChanged(19)]
    public bool DHCPen
    {
      get => Networking[19] > 0;
      // DHCPen and Stat share byte 19: a non-zero value means DHCP, and zero means a static
      // address.
      set => Networking[19] = value ? (byte)0x01 : (byte)0x00;
    }
    /// <summary>
    /// When enabled, use a static IP. Opposite of <see cref="DHCPen"/>.
    /// </summary>
    [NotifyOnNetworkingChanged(19)]
    public bool Stat
    {
      get => Networking[19] == 0;
      set => Networking[19] = !value ? (byte)0x01 : (byte)0x00;
    }

    /// <summary>
    /// Instructs the device to load device networking configuration values from its persistent
    /// storage. Does not instruct the device to activate them.
    /// </summary>
    /// <param name="cancellationToken">Used to cancel the operation; optional</param>
    public async Task AcquireNetworkAsync(CancellationToken cancellationToken)
    {
      var completionSource = new TaskCompletionSource();
      // Registered before subscribing; both are released in finally even when the send throws.
      var registration = cancellationToken.Register(() => completionSource.TrySetCanceled(cancellationToken));
      void callback(object sender, EventArgs e) => completionSource.TrySetResult();

      try
      {
        NetworkingChanged += callback;
        await RunningDevicePort.SendAcquireNetworkAsync(cancellationToken);
        await completionSource.Task;
      }
      finally
      {
        NetworkingChanged -= callback;
        registration.Dispose();
      }
    }

    /// <summary>
    /// Instructs the device to apply the current <see cref="Networking"/> configuration values at runtime.
    /// Does not save those values to persistent storage.
    /// </summary>
    /// <param name="cancellationToken">Used to cancel the operation; optional</param>
    public async Task ApplyNetworkAsync(CancellationToken cancellationToken)
    {
      var completionSource = new TaskCompletionSource();
      var registration = cancellationToken.Register(() => completionSource.TrySetCanceled(cancellationToken));
      void callback(object sender, EventArgs e) => completionSource.TrySetResult();

      try
      {
        NetworkingChanged += callback;
        await RunningDevicePort.SendApplyNetworkAsync(cancellationToken);
        await completionSource.Task;
      }
      finally
      {
        NetworkingChanged -= callback;
        registration.Dispose();
      }
    }

    /// <summary>
    /// Instructs the device to apply the current <see cref="Networking"/> configuration values at runtime,
    /// resetting the network stack. Does not save those values to persistent storage.
    /// </summary>
    /// <param name="cancellationToken">Used to cancel the operation; optional</param>
    public async Task ApplyResetAsync(CancellationToken cancellationToken)
    {
      var completionSource = new TaskCompletionSource();
      var registration = cancellationToken.Register(() => completionSource.TrySetCanceled(cancellationToken));
      void callback(object sender, EventArgs e) => completionSource.TrySetResult();

      try
      {
        NetworkingChanged += callback;
        await RunningDevicePort.SendResetNetworkAsync(cancellationToken);
        await completionSource.Task;
      }
      finally
      {
        NetworkingChanged -= callback;
        registration.Dispose();
      }
    }

    /// <summary>
    /// Enables a test signal for caption 1
    /// </summary>
    /// <param name="enabled">Enable or disable</param>
    /// <param name="cancellationToken">Used to cancel the operation; optional</param>
    public Task SetCaption1TestEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
      return RunningDevicePort.SendSetCaption1TestEnabledAsync(enabled, cancellationToken);
    }

    /// <summary>
    /// Enables a test signal for caption 2
    /// </summary>
    /// <param name="enabled">Enable or disable</param>
    /// <param name="cancellationToken">Used to cancel the operation; optional</param>
    public Task SetCaption2TestEnabledAsync(bool enabled, CancellationToken cancellationToken)
    {
      return RunningDevicePort.SendSetCaption2TestEnabledAsync(enabled, cancellationToken);
    }

    #endregion
  }
}
