/*
 * Shows a unit's network settings and MAC address, and runs three network commands through
 * DeviceAction.RunAsync, each with a one-second timeout and its own button-state field.
 * OnParametersSet sets up the layout and picks the device by Id. With a blank Id the page follows
 * the default unit through DefaultDeviceChanged. The page re-renders on the current device's
 * PropertyChanged, moves that subscription when the device changes, and drops both subscriptions
 * in Dispose.
 */
using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Components;

namespace GEM.App.Pages;

public partial class NetworkOptions : ComponentBase, IDisposable
{
    [CascadingParameter]
    public MainLayout Layout { get; set; }

    [Parameter]
    public string Id { get; set; }

    private Device Device { get; set; }

    private ActionState AcquireState;

    private ActionState ApplyState;

    private ActionState ResetState;

    /// <summary>
    /// True while one of the three network commands runs, so that only one runs at a time.
    /// </summary>
    private bool Busy => AcquireState == ActionState.Acting || ApplyState == ActionState.Acting || ResetState == ActionState.Acting;

    /// <summary>
    /// Each MAC byte prints as two uppercase hex digits, so a MAC1 of 10 shows as "0A".
    /// </summary>
    private string MacAddress => $"{Device.MAC1:X2}:{Device.MAC2:X2}:{Device.MAC3:X2}:{Device.MAC4:X2}:{Device.MAC5:X2}:{Device.MAC6:X2}";

    private Task Acquire() =>
        DeviceAction.RunAsync(Device.AcquireNetworkAsync, TimeSpan.FromSeconds(1), state => Show(() => AcquireState = state));

    private Task Apply() =>
        DeviceAction.RunAsync(Device.ApplyNetworkAsync, TimeSpan.FromSeconds(1), state => Show(() => ApplyState = state));

    private Task Reset() =>
        DeviceAction.RunAsync(Device.ApplyResetAsync, TimeSpan.FromSeconds(1), state => Show(() => ResetState = state));

    /// <summary>
    /// The state field is set first, then InvokeAsync re-renders on the component's dispatcher,
    /// whichever thread calls this.
    /// </summary>
    private Task Show(Action setState)
    {
        setState();
        return InvokeAsync(StateHasChanged);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        Layout.Id = Id;
        Layout.Title = "9. Network Options";
        Layout.MustBeInApp = true;

        DeviceHasChanged();
    }

    private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
    {
        // Only a page without an Id follows the default unit; with an Id the device stays fixed.
        if (string.IsNullOrWhiteSpace(Id))
        {
            _ = InvokeAsync(DeviceHasChanged);
        }
    }

    private void DeviceHasChanged()
    {
        Device device = Program.DeviceManager.GetDeviceBySerialNumber(Id);

        // The manager returns its placeholder rather than null, so Device is never null past here.
        // The comparison keeps the handler from being attached twice when parameters are set
        // again.
        if (device != Device)
        {
            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;
            }

            Device = device;
            Device.PropertyChanged += Device_PropertyChanged;
            _ = InvokeAsync(StateHasChanged);
        }
    }

    public void Dispose()
    {
        // Unhooking from the static manager stops events from re-rendering a disposed page.
        Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
        if (Device != null)
        {
            Device.PropertyChanged -= Device_PropertyChanged;
            Device = null;
        }
    }
}
