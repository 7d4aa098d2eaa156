/*
 * Code-behind for the page at "/{Id}/encoder2" that shows and edits a device's second encoder
 * settings. Each time parameters are set, it sets the layout's id and title and looks up the
 * device by Id as a serial number. It then moves its PropertyChanged subscription to that device,
 * so device updates re-render the page. When Id is blank, a default-device change from the manager
 * triggers the same lookup. Dispose drops both subscriptions.
 */
using GEM.App.Shared;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Serilog;

namespace GEM.App.Pages;

[Route("/{Id}/encoder2")]
public partial class Encoder2Options : ComponentBase, IDisposable
{
    [CascadingParameter]
    public MainLayout Layout { get; set; }

    [Parameter]
    public string Id { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    private Core.Device Device {  get; set; }

    private void SetField1Mode(Core.EncoderMode Mode)
    {
        Device.E2F1Mode = Mode;
    }
    private void SetField2Mode(Core.EncoderMode Mode)
    {
        Device.E2F2Mode = Mode;
    }
    private void SetField1Port(byte Port)
    {
        Device.E2F1Port = (Core.EncoderPort)Port;
    }
    private void SetField2Port(byte Port)
    {
        Device.E2F2Port = (Core.EncoderPort)Port;
    }
    private string UARTString(byte UART)
    {
        // UART values of 5 and above all show "Ethernet 2"; for example, 9 gives "Ethernet 2".
        return UART switch
        {
            0 => "USB 1",
            1 => "USB 2",
            2 => "Serial 1",
            3 => "Serial 2",
            4 => "Ethernet 1",
            _ => "Ethernet 2",
        };
    }

    private string ModeString(byte Mode)
    {
        // Mode values of 6 and above all show "Newswire 3".
        return Mode switch
        {
            0 => "Passthrough",
            1 => "Re-encode",
            2 => "Null",
            3 => "Ready",
            4 => "Insert",
            5 => "Newswire 2",
            _ => "Newswire 3",
        };
    }

    private string FieldUART(byte FieldPort)
    {
        // FieldPort is a field's port value: 0 to 2 map to the device's three port slots, 3 is no
        // port, and anything else shows "Unknown".
        return FieldPort switch
        {
            0 => UARTString((byte)Device.E2Port1),
            1 => UARTString((byte)Device.E2Port2),
            2 => UARTString((byte)Device.E2Port3),
            3 => "None",
            _ => "Unknown",
        };
    }

    private bool CaptionTestSwitch
    {
        get
        {
            return Device.E2Test;
        }
        set
        {
            // The setter starts the device call without awaiting it. A 100 ms token bounds the
            // call, and any exception is only logged, so the switch just re-reads E2Test.
            Task.Run(async () => 
                {
                    try
                    {
                        using var Cts = new CancellationTokenSource(100);
                        await Device.SetCaption2TestEnabledAsync(value, Cts.Token);
                    }
                    catch (Exception Ex)
                    {
                        Log.Error(Ex, "Exception from SetCaptionTestEnabledAsync({Enabled})", value);
                    }
                });
        }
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
        Layout.Title = "2. Encoder 2 Options";
        Layout.MustBeInApp = true;
        DeviceHasChanged();
    }
    private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Device events can arrive off the render thread, so InvokeAsync runs StateHasChanged on
        // the component's dispatcher.
        InvokeAsync(StateHasChanged);
    }

    private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
    {
        // Only a page without an Id follows the default device; a page bound to a serial number
        // ignores this event.
        if (string.IsNullOrWhiteSpace(Id))
            InvokeAsync(DeviceHasChanged);
    }

    private void DeviceHasChanged()
    {
        var Dev = Program.DeviceManager.GetDeviceBySerialNumber(Id);
        // Returning early for the same device keeps the handler from being attached twice.
        if (Dev == Device)
            return;

        if (Device != null)
            Device.PropertyChanged -= Device_PropertyChanged;

        Device = Dev;

        Device.PropertyChanged += Device_PropertyChanged;

        InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Unsubscribing stops the shared manager and device from calling into this component after
        // disposal.
        Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
        if (Device != null)
        {
            Device.PropertyChanged -= Device_PropertyChanged;
            Device = null;
        }
    }
}
