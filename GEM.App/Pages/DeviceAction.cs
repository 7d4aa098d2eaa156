namespace GEM.App.Pages;

/// <summary>
/// The states of a button that runs a device command, as on the Caption pages' buttons.
/// </summary>
public enum ActionState
{
    Idle,
    Acting,
    Succeeded,
    Failed,
    TimedOut
}

internal static class DeviceAction
{
    /// <summary>
    /// Runs the command, shows its outcome for three seconds, then returns to idle; a command that
    /// outlasts the timeout counts as timed out.
    /// </summary>
    public static async Task RunAsync(Func<CancellationToken, Task> command, TimeSpan timeout, Func<ActionState, Task> show)
    {
        await show(ActionState.Acting);
        ActionState outcome;
        try
        {
            using var cts = new CancellationTokenSource(timeout);
            await command(cts.Token);
            await Task.Delay(200);
            outcome = ActionState.Succeeded;
        }
        catch (OperationCanceledException)
        {
            outcome = ActionState.TimedOut;
        }
        catch (Exception)
        {
            outcome = ActionState.Failed;
        }
        await show(outcome);
        await Task.Delay(3000);
        await show(ActionState.Idle);
    }

    /// <summary>
    /// The button text: "Apply", "Applying", "Applied", "Applying failed", "Applying timed out".
    /// </summary>
    public static string Text(ActionState state, string idle, string acting, string succeeded) => state switch
    {
        ActionState.Acting => acting,
        ActionState.Succeeded => succeeded,
        ActionState.Failed => $"{acting} failed",
        ActionState.TimedOut => $"{acting} timed out",
        _ => idle
    };
}
