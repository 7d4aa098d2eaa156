using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Devices.SerialCommunication;
using Windows.Foundation;

namespace GEM.Core
{
  /// <summary>
  /// The port of a unit in its bootloader. Each command waits for the unit's
  /// <see cref="PacketType.DfuNotify"/> answer: the command answered, then its data or a status
  /// byte (0 for success).
  /// </summary>
  internal sealed class BootloadingDevicePort : IDisposable
  {
    private const int BLOCK_SIZE = 1024;

    private readonly SerialDevice serialDevice;
    private readonly Stream output;
    private readonly SemaphoreSlim requestLock = new SemaphoreSlim(1, 1);
    private readonly Channel<byte[]> replies = Channel.CreateUnbounded<byte[]>();

    public BootloadingDevicePort(SerialDevice serialDevice)
    {
      this.serialDevice = serialDevice;
      output = serialDevice.OutputStream.AsStreamForWrite();
      var input = serialDevice.InputStream.AsStreamForRead();

      // Queues the answers until the port is detached; a request waiting then fails.
      Task.Run(async () =>
      {
        try
        {
          while (true)
          {
            var packet = await Framing.ReadAsync(input, CancellationToken.None);
            if (packet.Length >= 2 && packet[0] == (byte)PacketType.DfuNotify)
            {
              replies.Writer.TryWrite(packet);
            }
          }
        }
        catch (Exception ex)
        {
          replies.Writer.TryComplete(ex);
        }
      });
    }

    public async Task<string> SendGetVersionAsync(CancellationToken cancellationToken) =>
      Encoding.UTF8.GetString(await RequestAsync(PacketType.GetVersion, Array.Empty<byte>(), cancellationToken));

    public Task SendExitDfuModeAsync(CancellationToken cancellationToken) =>
      RequestStatusAsync(PacketType.ExitDfuMode, Array.Empty<byte>(), cancellationToken);

    public Task SendFpgaResetAsync(CancellationToken cancellationToken) =>
      RequestStatusAsync(PacketType.FpgaReset, Array.Empty<byte>(), cancellationToken);

    /// <summary>
    /// Writes the image from <paramref name="address"/> on, block by block, reporting the bytes
    /// written so far; the stream is disposed at the end.
    /// </summary>
    public IAsyncActionWithProgress<uint> DownloadImageAsync(Stream image, uint address)
    {
      return AsyncInfo.Run<uint>(async (cancellationToken, progress) =>
      {
        using var source = image;
        var block = new byte[BLOCK_SIZE];
        uint written = 0;
        int count;
        while ((count = await source.ReadAtLeastAsync(block, BLOCK_SIZE, false, cancellationToken)) > 0)
        {
          var request = BitConverter.GetBytes(address + written).Concat(block.Take(count)).ToArray();
          await RequestStatusAsync(PacketType.WriteImage, request, cancellationToken);
          written += (uint)count;
          progress.Report(written);
        }
      });
    }

    private async Task RequestStatusAsync(PacketType packetType, byte[] data, CancellationToken cancellationToken)
    {
      var reply = await RequestAsync(packetType, data, cancellationToken);
      if (reply.Length < 1 || reply[0] != 0)
      {
        throw new IOException($"Bootloader refused {packetType}");
      }
    }

    private async Task<byte[]> RequestAsync(PacketType packetType, byte[] data, CancellationToken cancellationToken)
    {
      await requestLock.WaitAsync(cancellationToken);
      try
      {
        await Framing.WriteAsync(output, data.Prepend((byte)packetType).ToArray(), cancellationToken);

        // An answer to an earlier request that gave up waiting is skipped.
        while (true)
        {
          var reply = await replies.Reader.ReadAsync(cancellationToken);
          if (reply[1] == (byte)packetType)
          {
            return reply[2..];
          }
        }
      }
      finally
      {
        requestLock.Release();
      }
    }

    public void Dispose() => serialDevice.Dispose();
  }
}
