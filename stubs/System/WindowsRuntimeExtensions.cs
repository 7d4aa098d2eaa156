// Stand-in for the .NET bridges to the Windows Runtime: System.IO.WindowsRuntimeStreamExtensions,
// System.WindowsRuntimeSystemExtensions and System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace System.IO
{
  public static class WindowsRuntimeStreamExtensions
  {
    public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => windowsRuntimeStream.Stream;

    public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream) => windowsRuntimeStream.Stream;
  }
}

namespace System
{
  public static class WindowsRuntimeSystemExtensions
  {
    public static Task AsTask<TProgress>(this IAsyncActionWithProgress<TProgress> source, CancellationToken cancellationToken, IProgress<TProgress> progress) =>
      source.Start(cancellationToken, progress);
  }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
  public static class AsyncInfo
  {
    /// <summary>
    /// The real AsyncInfo.Run starts the task at once; this stub starts it only when AsTask is
    /// called, and passes that call's token and progress straight through.
    /// </summary>
    public static IAsyncActionWithProgress<TProgress> Run<TProgress>(Func<CancellationToken, IProgress<TProgress>, Task> taskProvider) =>
      new AsyncActionWithProgress<TProgress>(taskProvider);

    private sealed class AsyncActionWithProgress<TProgress> : IAsyncActionWithProgress<TProgress>
    {
      private readonly Func<CancellationToken, IProgress<TProgress>, Task> taskProvider;

      public AsyncActionWithProgress(Func<CancellationToken, IProgress<TProgress>, Task> taskProvider) => this.taskProvider = taskProvider;

      Task IAsyncActionWithProgress<TProgress>.Start(CancellationToken cancellationToken, IProgress<TProgress> progress) =>
        taskProvider(cancellationToken, progress);
    }
  }
}
