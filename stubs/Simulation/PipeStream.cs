// Part of the simulated captioning unit (a device stand-in): one direction of a USB serial link.
using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Simulation
{
  /// <summary>
  /// Bytes written at one end are read at the other. Once the link is aborted (the port left),
  /// reads and writes fail as they do on a detached port.
  /// </summary>
  internal sealed class PipeStream : Stream
  {
    private const int ERROR_OPERATION_ABORTED = unchecked((int)0x800703E3);

    private readonly Channel<byte[]> chunks = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

    private ReadOnlyMemory<byte> rest;

    public void Abort() => chunks.Writer.TryComplete();

    private static IOException Aborted() => new IOException("The I/O operation has been aborted because the port was detached", ERROR_OPERATION_ABORTED);

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
      while (rest.IsEmpty)
      {
        if (!await chunks.Reader.WaitToReadAsync(cancellationToken))
        {
          throw Aborted();
        }
        if (chunks.Reader.TryRead(out var chunk))
        {
          rest = chunk;
        }
      }

      var count = Math.Min(buffer.Length, rest.Length);
      rest[..count].CopyTo(buffer);
      rest = rest[count..];
      return count;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
      ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count)
    {
      if (!chunks.Writer.TryWrite(buffer.AsSpan(offset, count).ToArray()))
      {
        throw Aborted();
      }
    }

    public override void Flush()
    {
    }

    public override bool CanRead => true;

    public override bool CanSeek => false;

    public override bool CanWrite => true;

    public override long Length => throw new NotSupportedException();

    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();
  }
}
