using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.Core
{
  /// <summary>
  /// How packets are delimited on a management or bootloader port: a 16-bit little-endian length,
  /// then the packet.
  /// </summary>
  internal static class Framing
  {
    public static async Task<byte[]> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
      var header = new byte[2];
      await stream.ReadExactlyAsync(header, cancellationToken);
      var packet = new byte[header[0] | (header[1] << 8)];
      await stream.ReadExactlyAsync(packet, cancellationToken);
      return packet;
    }

    /// <summary>
    /// Writes one frame; callers that send from several tasks take turns, so that frames never
    /// interleave.
    /// </summary>
    public static async Task WriteAsync(Stream stream, byte[] packet, CancellationToken cancellationToken)
    {
      var frame = new byte[2 + packet.Length];
      frame[0] = (byte)packet.Length;
      frame[1] = (byte)(packet.Length >> 8);
      packet.CopyTo(frame, 2);

      await stream.WriteAsync(frame, cancellationToken);
      await stream.FlushAsync(cancellationToken);
    }
  }
}
