/*
 * A Blazor page, built by hand with RenderTreeBuilder, that shows and edits one device's decoder 2
 * settings, with MudBlazor selects for enum properties and hover menus for recovery mode and port.
 * OnParametersSet sets up the layout and resolves the device from the route Id through
 * Program.DeviceManager. Every control reads from and writes straight to that Device's properties.
 * The page rerenders when the device raises PropertyChanged, and it looks the device up again when
 * the default device changes while Id is blank. Dispose removes both event subscriptions.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace GEM.App.Pages;

[Route("/{id}/decoder2")]
public class Decoder2Options : ComponentBase, IDisposable {

    [CascadingParameter]
    public Shared.MainLayout Layout { get; set; }

    [Parameter]
    public string Id { get; set; }

    private Core.Device Device { get; set; }

    /// <summary>
    /// Draws one MudGrid holding seven groups at sequences 3 to 9. It reads Device directly, so it
    /// depends on OnParametersSet having set Device before the first render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        builder.OpenComponent<MudGrid>(0);
        builder.AddAttribute(1, "Class", "decoder");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid => {

            AddGroup(grid, 3, "1. Decoder Output", row => {
                AddSelect(row, 0, "Channel/Service", "mr-4", "width:9em", Device.E2DecodeSelect, v => Device.E2DecodeSelect = v);
                AddSelect(row, 1, "Embedded Captions", null, "width:13em", Device.E2DecodeOutputCC, v => Device.E2DecodeOutputCC = v);
            });

            AddGroup(grid, 4, "2. Data Recovery", row => {
                // Menu items are carried as bytes so that AddMenu can serve both enums. The
                // current mode is cast to byte only to get its display text.
                AddMenu(row, 0, "Mode", "block-9 mr-4", ModeString((byte)Device.E2RecoveryMode),
                    Enum.GetValues<Core.RecoveryMode>().Select(m => (byte)m).ToArray(), ModeString, SetRecoveryMode);
                // The shown text is the UART that the chosen recovery port is mapped to, not the
                // port's name. For example, Port2 displays UARTString(E2Port2), such as "Serial
                // 1".
                AddMenu(row, 1, "Port", "block-13", RecoveryUART((byte)Device.E2RecoveryPort),
                    Enum.GetValues<Core.RecoveryPort>().Select(p => (byte)p).ToArray(), RecoveryUART, SetRecoveryPort);
            });

            AddGroup(grid, 5, "3. Font", row => {
                AddSelect(row, 0, "Italics", "mr-4", "width:9em", Device.E2FontItalics, v => Device.E2FontItalics = v);
                AddSelect(row, 1, "Underline", "mr-4", "width:13em", Device.E2FontUnderline, v => Device.E2FontUnderline = v);
                AddSelect(row, 2, "Bold", null, "width:6em", Device.E2FontBold, v => Device.E2FontBold = v);
            });

            AddGroup(grid, 6, "4. Foreground", row => {
                AddSelect(row, 0, "Color", "mr-4", "width:9em", Device.E2ForegroundColor, v => Device.E2ForegroundColor = v);
                AddSelect(row, 1, "Opacity", null, "width:13em", Device.E2ForegroundOpacity, v => Device.E2ForegroundOpacity = v);
            });

            AddGroup(grid, 7, "5. Background", row => {
                AddSelect(row, 0, "Color", "mr-4", "width:9em", Device.E2BackgroundColor, v => Device.E2BackgroundColor = v);
                AddSelect(row, 1, "Opacity", null, "width:13em", Device.E2BackgroundOpacity, v => Device.E2BackgroundOpacity = v);
            });

            AddGroup(grid, 8, "6. Window", row => {
                AddSelect(row, 0, "Color", "mr-4", "width:9em", Device.E2WindowColor, v => Device.E2WindowColor = v);
                AddSelect(row, 1, "Opacity", null, "width:13em", Device.E2WindowOpacity, v => Device.E2WindowOpacity = v);
            });

            AddGroup(grid, 9, "7. Decoded Video", row => {
                AddSelect(row, 0, "Output", "mr-4", "width:9em", Device.E2DecodeVid, v => Device.E2DecodeVid = v);
            });
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each group gets its own region, so the sequence numbers inside it start again at 0 and
    /// cannot clash with the caller's. The MudItem with xs 12 takes a full grid row, with a title
    /// div placed above a div holding the group's controls.
    /// </summary>
    private void AddGroup(RenderTreeBuilder builder, int sequence, string title, RenderFragment content) {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudItem>(0);
        builder.AddAttribute(1, "Class", "d-inline-flex flex-wrap");
        builder.AddAttribute(2, "xs", 12);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(item => {
            item.OpenElement(4, "div");
            item.AddAttribute(5, "class", "prop-title-d");
            item.AddContent(6, title);
            item.CloseElement();
            item.OpenElement(7, "div");
            item.AddAttribute(8, "class", "d-inline-flex");
            item.AddContent(9, content);
            item.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// The struct, Enum constraint lets Enum.GetValues&lt;T&gt; list every member as an option.
    /// When cssClass is null, the Class attribute is left out; skipping sequence 3 is allowed
    /// because sequences only need to rise.
    /// </summary>
    private void AddSelect<T>(RenderTreeBuilder builder, int sequence, string label, string cssClass, string style, T value, Action<T> setValue) where T : struct, Enum {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudSelect<T>>(0);
        builder.AddAttribute(1, "Variant", Variant.Outlined);
        builder.AddAttribute(2, "Label", label);

        if(cssClass != null) {
            builder.AddAttribute(3, "Class", cssClass);
        }

        builder.AddAttribute(4, "Style", style);
        builder.AddAttribute(5, "Value", value);
        // The callback is created with this as receiver, so after the setter writes the Device
        // property, this component rerenders as well.
        builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<T>(this, setValue));
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(items => {
            // Every option reuses sequence 8. Blazor diffs these items by position in the loop,
            // because no key is set.
            foreach(T i in Enum.GetValues<T>()) {
                items.OpenComponent<MudSelectItem<T>>(8);
                items.AddAttribute(9, "Value", i);
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Builds a menu that opens on mouse-over. Its activator is a read-only outlined text field
    /// showing text, and clicking an item calls onClick with that item's byte.
    /// </summary>
    private void AddMenu(RenderTreeBuilder builder, int sequence, string label, string cssClass, string text, byte[] items, Func<byte, string> itemText, Action<byte> onClick) {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudMenu>(0);
        builder.AddAttribute(1, "FullWidth", true);
        builder.AddAttribute(2, "ActivationEvent", MouseEvent.MouseOver);
        builder.AddAttribute(3, "AnchorOrigin", Origin.BottomLeft);
        builder.AddAttribute(4, "ActivatorContent", (RenderFragment)(activator => {
            activator.OpenComponent<MudTextField<string>>(5);
            activator.AddAttribute(6, "Text", text);
            activator.AddAttribute(7, "Label", label);
            activator.AddAttribute(8, "Variant", Variant.Outlined);
            activator.AddAttribute(9, "ReadOnly", true);
            activator.AddAttribute(10, "Class", cssClass);
            activator.CloseComponent();
        }));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(menu => {
            foreach(byte item in items) {
                menu.OpenComponent<MudMenuItem>(12);
                // foreach gives each pass a fresh item variable, so each menu entry's lambda
                // captures its own value and not the last one.
                menu.AddAttribute(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => onClick(item)));
                menu.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, itemText(item))));
                menu.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Any byte that matches none of the five listed members falls to the default branch and reads
    /// "Normal Init".
    /// </summary>
    private string ModeString(byte Mode) {
        string s;

        switch(Mode) {

            case (byte)Core.RecoveryMode.Off:
                s = "Off";
                break;
            case (byte)Core.RecoveryMode.Normal:
                s = "Normal";
                break;
            case (byte)Core.RecoveryMode.Tokenize:
                s = "Tokenize";
                break;
            case (byte)Core.RecoveryMode.NoCodes:
                s = "No Codes";
                break;
            case (byte)Core.RecoveryMode.Alternate:
                s = "Alternate";
                break;
            default:
                s = "Normal Init";
                break;
        }

        return s;
    }

    /// <summary>
    /// Maps an encoder UART value to its label. Every value other than the five listed reads
    /// "Ethernet 2".
    /// </summary>
    private string UARTString(byte UART) {
        string s;

        switch(UART) {

            case (byte)Core.EncoderUART.USB1:
                s = "USB 1";
                break;
            case (byte)Core.EncoderUART.USB2:
                s = "USB 2";
                break;
            case (byte)Core.EncoderUART.Serial1:
                s = "Serial 1";
                break;
            case (byte)Core.EncoderUART.Serial2:
                s = "Serial 2";
                break;
            case (byte)Core.EncoderUART.Ethernet1:
                s = "Ethernet 1";
                break;
            default:
                s = "Ethernet 2";
                break;
        }

        return s;
    }

    /// <summary>
    /// Port1 and Port2 use E2Port1 and E2Port2. Any other value, the third port included, shows the
    /// UART in E2Port3.
    /// </summary>
    private string RecoveryUART(byte Port) {
        string s;

        switch(Port) {

            case (byte)Core.RecoveryPort.Port1:
                s = UARTString((byte)Device.E2Port1);
                break;
            case (byte)Core.RecoveryPort.Port2:
                s = UARTString((byte)Device.E2Port2);
                break;
            default:
                s = UARTString((byte)Device.E2Port3);
                break;
        }

        return s;
    }

    /// <summary>
    /// The byte comes from Enum.GetValues&lt;RecoveryMode&gt; in BuildRenderTree, so the cast
    /// returns a real member.
    /// </summary>
    private void SetRecoveryMode(byte Mode) {
        Device.E2RecoveryMode = (Core.RecoveryMode)Mode;
    }

    /// <summary>
    /// Same round trip as SetRecoveryMode, for RecoveryPort values.
    /// </summary>
    private void SetRecoveryPort(byte Port) {
         Device.E2RecoveryPort = (Core.RecoveryPort)Port;
    }

    [Inject]
    private NavigationManager NavigationManager { get; set; }

    /// <summary>
    /// The subscription is made once per component instance and is removed in Dispose.
    /// </summary>
    protected override void OnInitialized() {
        base.OnInitialized();
        Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
    }

    /// <summary>
    /// Runs on first load and on every parameter change, including a new route Id. Each time it
    /// sets the layout's Id and title and resolves the device again.
    /// </summary>
    protected override void OnParametersSet() {
        base.OnParametersSet();
        Layout.Id = Id;
        Layout.Title = "6. Decoder 2 Options";
        Layout.MustBeInApp = true;
        DeviceHasChanged();
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so InvokeAsync moves the rerender
    /// onto it. The returned task is discarded on purpose.
    /// </summary>
    private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only a page opened with a blank Id follows default-device changes. A page bound to a serial
    /// number ignores them.
    /// </summary>
    private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e) {
        if(string.IsNullOrWhiteSpace(Id)) {
            _ = InvokeAsync(DeviceHasChanged);
        }
    }

    /// <summary>
    /// Compares by reference and acts only when the lookup returns a different device. It then
    /// moves the PropertyChanged handler from the old device to the new one, so at most one device
    /// ever holds this component's handler.
    /// </summary>
    private void DeviceHasChanged() {
        Core.Device d = Program.DeviceManager.GetDeviceBySerialNumber(Id);

        if(Device != d) {

            if(Device != null) {
                Device.PropertyChanged -= Device_PropertyChanged;
            }

            Device = d;
            Device.PropertyChanged += Device_PropertyChanged;

            _ = InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Removes the handlers so the manager and the device stop calling into this component after it
    /// is gone. Clearing Device makes a second Dispose skip the device step.
    /// </summary>
    public void Dispose() {
        Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;

        if(Device != null) {
            Device.PropertyChanged -= Device_PropertyChanged;
            Device = null;
        }
    }
}
