// Stand-in for Windows.Storage.Streams: the input and output streams of a serial device, which
// System.IO.WindowsRuntimeStreamExtensions turns into .NET streams.
using System.IO;

namespace Windows.Storage.Streams
{
  public interface IInputStream
  {
    internal Stream Stream { get; }
  }

  public interface IOutputStream
  {
    internal Stream Stream { get; }
  }

  internal sealed class StreamReference : IInputStream, IOutputStream
  {
    public StreamReference(Stream stream) => Stream = stream;

    public Stream Stream { get; }
  }
}
