using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace GEM.App.Pages;

public partial class Maintenance : ComponentBase, IDisposable
{
    private const long MaxPackageSize = 64 * 1024 * 1024;

    [CascadingParameter]
    public MainLayout Layout { get; set; }

    [Parameter]
    public string Id { get; set; }

    private Device Device { get; set; }

    private ActionState UpdateState;

    private ActionState ResetFpgaState;

    /// <summary>
    /// True while the update or the FPGA reset runs, so that only one runs at a time.
    /// </summary>
    private bool Busy => UpdateState == ActionState.Acting || ResetFpgaState == ActionState.Acting;

    /// <summary>
    /// Downloads the chosen package (a zip holding app.bin and/or fpga.bin) into the unit. The
    /// package is read whole first, since the zip needs a seekable stream.
    /// </summary>
    private Task Update(IBrowserFile file) =>
        DeviceAction.RunAsync(async cancellationToken =>
        {
            var package = new MemoryStream();
            await file.OpenReadStream(MaxPackageSize, cancellationToken).CopyToAsync(package, cancellationToken);
            package.Position = 0;
            await Device.DownloadUpdatePackageAsync(package, cancellationToken);
        }, TimeSpan.FromMinutes(10), state => Show(() => UpdateState = state));

    private Task ResetFpga() =>
        DeviceAction.RunAsync(Device.ResetFpgaAsync, TimeSpan.FromSeconds(10), state => Show(() => ResetFpgaState = state));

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
        Layout.Title = "Maintenance";
        // An update passes through the bootloader, so the page stays usable in every mode.
        Layout.MustBeInApp = false;

        DeviceHasChanged();
    }

    private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The event may be raised off the renderer's thread.
        _ = InvokeAsync(StateHasChanged);
    }

    private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
    {
        // Only a page without an Id follows the default device.
        if (string.IsNullOrWhiteSpace(Id))
        {
            _ = InvokeAsync(DeviceHasChanged);
        }
    }

    private void DeviceHasChanged()
    {
        Device device = Program.DeviceManager.GetDeviceBySerialNumber(Id);

        // The previous device is unhooked first so its changes stop redrawing this page.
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
        Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
        if (Device != null)
        {
            Device.PropertyChanged -= Device_PropertyChanged;
            Device = null;
        }
    }
}
