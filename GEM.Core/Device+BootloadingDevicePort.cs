/*
 * Waits until the device answers on its bootloader port, then sets the device's mode to Bootloader
 * and keeps this worker running until it is cancelled. Its version poll retries within an overall
 * time budget and swallows every error from a single attempt.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.Core
{
  public partial class Device
  {
    private async Task BootloadingDevicePortWorker(CancellationToken cancellationToken)
    {
      // Overall budget of 10 seconds across all attempts; once it expires, the check at the top of
      // the loop throws OperationCanceledException and the worker ends.
      using var connectionAttemptCTS = new CancellationTokenSource(10_000);

      while (true)
      {
        cancellationToken.ThrowIfCancellationRequested();
        connectionAttemptCTS.Token.ThrowIfCancellationRequested();

        // Each attempt gets 500 ms; the linked token ends the request when the caller cancels, the
        // overall budget runs out or this per-attempt timeout fires, whichever comes first.
        using var resetDelayCTS = new CancellationTokenSource(500);
        using var tokenSource = CancellationTokenSource
          .CreateLinkedTokenSource(cancellationToken, connectionAttemptCTS.Token, resetDelayCTS.Token);

        try
        {
          var response = await BootloadingDevicePort.SendGetVersionAsync(tokenSource.Token);

          ReceiveVersion(response);
          break;
        }
        catch (Exception ex)
        {
          // Cancellation from the caller or from the overall budget is also swallowed here, then
          // rethrown by ThrowIfCancellationRequested at the top of the loop.
          Log.Verbose(ex, "Exception in BootloadingDevicePortWorker's reset loop; ignoring");
        }
      }

      Log.Information("Management port ready");

      Mode = DeviceMode.Bootloader;

      var signal = new TaskCompletionSource();
      // The task completes only when cancellationToken is cancelled, so any continuation attached
      // by the caller runs only at that point.
      using var registration = cancellationToken.Register(() => signal.SetCanceled(cancellationToken));

      await signal.Task;
    }
  }
}
