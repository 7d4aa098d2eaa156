// Stand-in for the Windows Runtime types of Windows.Foundation that the device code uses: the
// typed event handler of the device watcher and the asynchronous action of an image download.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
  public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

  /// <summary>
  /// An action that reports progress; it starts when System.WindowsRuntimeSystemExtensions.AsTask
  /// runs it.
  /// </summary>
  public interface IAsyncActionWithProgress<TProgress>
  {
    internal Task Start(CancellationToken cancellationToken, IProgress<TProgress> progress);
  }
}
