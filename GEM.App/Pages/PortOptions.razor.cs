/*
 * Code-behind for a Razor page that shows and edits which UART feeds each of three ports on two
 * encoders of a device, and which port each encoder prioritises. Every time parameters are set,
 * the device is looked up by the Id serial number. It is looked up again when the default device
 * changes while Id is blank. The device's PropertyChanged event triggers a re-render, and Dispose
 * removes both event handlers.
 */
using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace GEM.App.Pages;

public partial class PortOptions : ComponentBase, IDisposable
{
    [CascadingParameter]
    public MainLayout Layout { get; set; }

    [Parameter]
    public string Id { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    private Device Device { get; set; }

    /// <summary>
    /// Maps a UART number to its label. Any value above 4 falls to the discard arm, so it reads
    /// "Ethernet 2".
    /// </summary>
    private string UARTString(byte UART) => UART switch
    {
        0 => "USB 1",
        1 => "USB 2",
        2 => "Serial 1",
        3 => "Serial 2",
        4 => "Ethernet 1",
        _ => "Ethernet 2",
    };
    /// <summary>
    /// Ports 0–2 address encoder 1 and ports 3–5 address encoder 2, so Port 4 sets E2Port2. Any
    /// Port above 4 lands on E2Port3.
    /// </summary>
    private void SetPort(byte Port, byte UART)
    {
        switch(Port)
        {
            case 0:
                Device.E1Port1 = (EncoderUART)UART;
                break;
            case 1:
                Device.E1Port2 = (EncoderUART)UART;
                break;
            case 2:
                Device.E1Port3 = (EncoderUART)UART;
                break;
            case 3:
                Device.E2Port1 = (EncoderUART)UART;
                break;
            case 4:
                Device.E2Port2 = (EncoderUART)UART;
                break;
            default:
                Device.E2Port3 = (EncoderUART)UART;
                break;
        }
    }
    /// <summary>
    /// Port is 0–2 within a single encoder here, unlike SetPort's combined 0–5 range. Other values
    /// read "None".
    /// </summary>
    private string E1PortUART(byte Port) => Port switch
    {
        0 => UARTString((byte)Device.E1Port1),
        1 => UARTString((byte)Device.E1Port2),
        2 => UARTString((byte)Device.E1Port3),
        _ => "None"
    };
    private void SetE1Priority(byte Port)
    {
        Device.E1Priority = (EncoderPort)Port;
    }
    private string E2PortUART(byte Port) => Port switch
    {
        0 => UARTString((byte)Device.E2Port1),
        1 => UARTString((byte)Device.E2Port2),
        2 => UARTString((byte)Device.E2Port3),
        _ => "None"
    };
    private void SetE2Priority(byte Port)
    {
        Device.E2Priority = (EncoderPort)Port;
    }
    protected override void OnInitialized()
    {
        base.OnInitialized();

        Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
    }
    protected override void OnParametersSet()
    {
        base.OnParametersSet();

        // Fills the shared layout's header state before the device is resolved.
        Layout.Id = Id;
        Layout.Title = "8. Port Options";
        Layout.MustBeInApp = true;

        DeviceHasChanged();
    }
    private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        _ = InvokeAsync(StateHasChanged);
    }

    private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
    {
        // Only a page without a serial number follows the default device. InvokeAsync moves the
        // work onto the component's dispatcher.
        if (string.IsNullOrWhiteSpace(Id))
        {
            _ = InvokeAsync(DeviceHasChanged);
        }
    }

    private void DeviceHasChanged()
    {
        Device device = Program.DeviceManager.GetDeviceBySerialNumber(Id);            
        
        // Handlers are swapped only when the lookup returns a different object, so repeated
        // parameter sets don't subscribe twice.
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


    /// <summary>
    /// Detaches from the manager and device events so they stop calling into this component once it
    /// is disposed.
    /// </summary>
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
