/*
 * Drives the management port of a unit that is running its app. The constructor wraps the device's
 * input and output streams and starts a background task that reads packets one after another and
 * hands each non-empty one to the receiver. The task logs any exception the receiver throws and
 * keeps reading. Each send method builds a packet whose first byte is its PacketType, followed by
 * any argument bytes. It writes the packet in one framing call under a semaphore, so frames from
 * concurrent senders never interleave. Disposing the port disposes the serial device.
 */
using Serilog;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.SerialCommunication;

namespace GEM.Core
{
  /// <summary>
  /// The management port of a unit running its app: sends the commands and hands every packet
  /// received to the receiver.
  /// </summary>
  internal sealed class RunningDevicePort : IDisposable
  {
    /// <summary>
    /// Called on the receive task once for each non-empty packet; byte 0 of the span is the packet
    /// type.
    /// </summary>
    public delegate void Receiver(ReadOnlySpan<byte> frame);

    private readonly SerialDevice serialDevice;
    private readonly Stream output;
    /// <summary>
    /// One writer at a time, so a whole frame goes out before the next sender starts.
    /// </summary>
    private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

    public RunningDevicePort(SerialDevice serialDevice, Receiver receiver, CancellationToken cancellationToken)
    {
      this.serialDevice = serialDevice;
      output = serialDevice.OutputStream.AsStreamForWrite();
      // Only the receive task uses the input stream, so it is not kept in a field.
      var input = serialDevice.InputStream.AsStreamForRead();

      // Runs until the port is detached (the read fails) or the token is cancelled.
      ReceiveWorkerTask = Task.Run(async () =>
      {
        // The loop has no break, so the task ends only when Framing.ReadAsync throws, and
        // ReceiveWorkerTask then carries that exception.
        while (true)
        {
          var packet = await Framing.ReadAsync(input, cancellationToken);
          if (packet.Length == 0)
          {
            // An empty packet has no type byte, and packet[0] below would throw on it, so it is
            // skipped.
            continue;
          }

          try
          {
            receiver(packet);
          }
          catch (Exception ex)
          {
            // Catching here keeps one failing packet from ending the receive loop.
            Log.Error(ex, "Exception handling received {PacketType} packet", (PacketType)packet[0]);
          }
        }
      }, cancellationToken);
    }

    public Task ReceiveWorkerTask { get; }

    public Task ResetAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.Reset);

    public Task SendGetVersionAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.GetVersion);

    public Task SendGetDefaultsAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.GetDefaults);

    public Task SendGetNetworkingAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.GetNetworking);

    /// <summary>
    /// The register index is sent as one byte in front of the data, so index 64 with data [5, 6]
    /// gives the packet [SetDefaults, 64, 5, 6].
    /// </summary>
    public Task SendSetDefaultsAsync(int index, ArraySegment<byte> data, CancellationToken cancellationToken) =>
      SendAsync(cancellationToken, PacketType.SetDefaults, data.Prepend((byte)index).ToArray());

    public Task SendSetNetworkingAsync(int index, ArraySegment<byte> data, CancellationToken cancellationToken) =>
      SendAsync(cancellationToken, PacketType.SetNetworking, data.Prepend((byte)index).ToArray());

    /// <summary>
    /// The flag is the only argument byte, 1 for true and 0 for false.
    /// </summary>
    public Task SendLoadFactoryDefaultsAsync(bool enc1, CancellationToken cancellationToken) =>
      SendAsync(cancellationToken, PacketType.LoadFactoryDefaults, Flag(enc1));

    public Task SendLoadUserDefaultsAsync(bool enc1, CancellationToken cancellationToken) =>
      SendAsync(cancellationToken, PacketType.LoadUserDefaults, Flag(enc1));

    public Task SendSaveUserDefaultsAsync(bool enc1, CancellationToken cancellationToken) =>
      SendAsync(cancellationToken, PacketType.SaveUserDefaults, Flag(enc1));

    public Task SendAcquireNetworkAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.AcquireNetwork);

    public Task SendApplyNetworkAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.ApplyNetwork);

    public Task SendResetNetworkAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.ResetNetwork);

    public Task SendSetCaption1TestEnabledAsync(bool enabled, CancellationToken cancellationToken) =>
      SendAsync(cancellationToken, PacketType.SetCaption1Test, Flag(enabled));

    public Task SendSetCaption2TestEnabledAsync(bool enabled, CancellationToken cancellationToken) =>
      SendAsync(cancellationToken, PacketType.SetCaption2Test, Flag(enabled));

    public Task SendEnterDfuModeAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.EnterDfuMode);

    public Task SendFpgaResetAsync(CancellationToken cancellationToken) => SendAsync(cancellationToken, PacketType.FpgaReset);

    private static byte Flag(bool value) => (byte)(value ? 1 : 0);

    private async Task SendAsync(CancellationToken cancellationToken, PacketType packetType, params byte[] data)
    {
      // The version poll, the settings writes and the pages send from their own tasks.
      await writeLock.WaitAsync(cancellationToken);
      try
      {
        // The type byte goes first, then the arguments; with no arguments the packet is the type
        // byte alone.
        await Framing.WriteAsync(output, data.Prepend((byte)packetType).ToArray(), cancellationToken);
      }
      finally
      {
        writeLock.Release();
      }
    }

    public void Dispose() => serialDevice.Dispose();
  }
}
