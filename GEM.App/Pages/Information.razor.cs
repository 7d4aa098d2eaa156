/*
 * Builds a status page for one device by hand in BuildRenderTree instead of Razor markup: a
 * MudGrid holding two caption encoder sections and one general status section, each a full-width
 * item. OnParametersSet looks the device up through Program.DeviceManager using the route Id.
 * DeviceHasChanged then moves the PropertyChanged subscription onto that device, so any property
 * change queues a re-render through InvokeAsync(StateHasChanged). A change of the manager's
 * default device triggers a new lookup only when Id is not a valid serial number. Dispose removes
 * both subscriptions. The small helpers turn bytes, enums and flags into text, icons and colours,
 * and each render helper opens its own region so its sequence numbers start again at 0.
 */
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using System.ComponentModel;

namespace GEM.App.Pages
{
    /// <summary>
    /// Page showing the current status of a device
    /// </summary>
    [Route("/{Id}")]
    public class Information : ComponentBase, IDisposable
    {
        /// <summary>
        /// In this the whole layout can be modified
        /// </summary>
        [CascadingParameter] public Shared.MainLayout? Layout { get; set; }

        /// <summary>
        /// Route segment passed to GetDeviceBySerialNumber. When DeviceManager.IsValidSerialNumber
        /// rejects it, a change of the default device makes the page look its device up again.
        /// </summary>
        [Parameter]
        public string? Id { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; } = default!;

        /// <summary>
        /// The device being displayed
        /// </summary>
        private GEM.Core.Device? Device
        { get; set; }

        /// <summary>
        /// Reads Device members with no null checks. It depends on OnParametersSet having assigned
        /// Device through DeviceHasChanged, which Blazor runs before the first render.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            // The fragment runs each time MudGrid renders its child content, so the Device values
            // are read fresh on every render.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(grid =>
            {
                // Encoder 1 is paired with ports 1 to 3 and its E1 fields, and encoder 2 with
                // ports 4 to 6. The video standard and format are cast to byte because
                // StandardString and FormatString switch on raw numbers.
                RenderItem(grid, 2, section => RenderEncoder(section, 1, Device.E1Locked, Device.E1Data,
                    (byte)Device.E1Standard, (byte)Device.E1Format, Device.Port1, Device.Port2, Device.Port3,
                    Device.CurrentE1F1Mode, Device.CurrentE1F1Port, Device.CurrentE1F2Mode, Device.CurrentE1F2Port,
                    Device.E1XDS, Device.E1Lift, Device.E1GPILift));
                RenderItem(grid, 3, section => RenderEncoder(section, 2, Device.E2Locked, Device.E2Data,
                    (byte)Device.E2Standard, (byte)Device.E2Format, Device.Port4, Device.Port5, Device.Port6,
                    Device.CurrentE2F1Mode, Device.CurrentE2F1Port, Device.CurrentE2F2Mode, Device.CurrentE2F2Port,
                    Device.E2XDS, Device.E2Lift, Device.E2GPILift));
                // The RenderStatus method group converts to a RenderFragment, because it already
                // has the RenderTreeBuilder signature.
                RenderItem(grid, 4, RenderStatus);
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The region gives this item its own sequence numbering. The caller's 2, 3 and 4 and the
        /// inner 0 to 3 therefore never collide, and diffing stays stable across renders. A size of
        /// 12 on the 12-column grid makes every item span the full width from the smallest
        /// breakpoint up.
        /// </summary>
        private static void RenderItem(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "Class", "mud-typography mud-typography-body1");
            builder.AddAttribute(2, "xs", 12);
            builder.AddAttribute(3, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Lock, data, video and field information of one caption encoder
        /// </summary>
        private void RenderEncoder(RenderTreeBuilder builder, int number, bool locked, bool data, byte standard, byte format,
            bool port1, bool port2, bool port3, CurrentFieldMode field1Mode, EncoderUART field1Port,
            CurrentFieldMode field2Mode, EncoderUART field2Port, bool xds, bool lift, LiftLines gpiLift)
        {
            // The first table has two rows: the lock and data indicators, then the standard and
            // format text beside the three port indicators.
            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "info-table");
            builder.OpenElement(2, "tbody");

            builder.OpenElement(3, "tr");
            RenderIndicatorCell(builder, 4, "mr-2", Icons.Material.Filled.Circle, GreenRedColor(locked), false, "info-16B9in", $"Lock {number}");
            // number == 1 tells DataColor which encoder's legacy data flags to check. For example,
            // number 2 makes it look at E2Data and E2DataN.
            RenderIndicatorCell(builder, 5, "mr-2", DataIcon(data), DataColor(data, number == 1), false, "info-16B9in", $"Data {number}");
            builder.CloseElement();

            builder.OpenElement(6, "tr");
            builder.OpenElement(7, "td");
            // StandardString ends in a space, so the two contents join as one phrase. For example,
            // standard 1 and format 20 read "HD 1080I 59.94Hz".
            builder.AddContent(8, StandardString(standard));
            builder.AddContent(9, FormatString(format));
            builder.CloseElement();
            builder.OpenElement(10, "td");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "d-inline-flex");
            builder.AddMarkupContent(13, "<span class=\"index-data\">Ports </span>");
            RenderIcon(builder, 14, null, OnOffIcon(port1), OnOffColor(port1), true);
            RenderIcon(builder, 15, null, OnOffIcon(port2), OnOffColor(port2), true);
            RenderIcon(builder, 16, null, OnOffIcon(port3), OnOffColor(port3), true);
            // These three closes end the div, the td and the tr opened above, in that order.
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Closes the first tbody and table, so the heading below sits between the two tables.
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(17, $"<div class=\"info-16B9in\">Caption Encoder {number}</div>");

            // The second table holds one row per field. The field 2 row also carries the XDS and
            // lift cells, so it stays open until the close after the lift cell.
            builder.OpenElement(18, "table");
            builder.AddAttribute(19, "class", "info-table");
            builder.OpenElement(20, "tbody");

            builder.OpenElement(21, "tr");
            builder.AddMarkupContent(22, "<td>Field 1 =</td>");
            RenderCell(builder, 23, ModeString(field1Mode));
            RenderCell(builder, 24, PortString(field1Port));
            builder.CloseElement();

            builder.OpenElement(25, "tr");
            builder.AddMarkupContent(26, "<td>Field 2 =</td>");
            RenderCell(builder, 27, ModeString(field2Mode));
            RenderCell(builder, 28, PortString(field2Port));

            // The XDS cell pairs the shared on/off indicator with a fixed label.
            builder.OpenElement(29, "td");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "d-inline-flex");
            RenderIcon(builder, 32, "icon-space", OnOffIcon(xds), OnOffColor(xds), true);
            builder.AddMarkupContent(33, "<span class=\"info-activity\"> XDS</span>");
            builder.CloseElement();
            builder.CloseElement();

            // The lift cell label is " Lift " followed by LiftString. Outside ProgressiveCadence
            // mode that suffix is empty.
            builder.OpenElement(34, "td");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "d-inline-flex");
            RenderIcon(builder, 37, "icon-space", OnOffIcon(lift), OnOffColor(lift), true);
            builder.OpenElement(38, "span");
            builder.AddAttribute(39, "class", "info-activity");
            builder.AddContent(40, " Lift ");
            builder.AddContent(41, LiftString(gpiLift));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // Closes the field 2 row, which was left open so the XDS and lift cells join it.
            builder.CloseElement();

            // Closes the second tbody and table, balancing every element opened in this method.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Active data links, GPIs, faults and versions of the device
        /// </summary>
        private void RenderStatus(RenderTreeBuilder builder)
        {
            // Renders four titled tables. Sequence numbers 0 to 46 only have to be unique inside
            // the region RenderItem opened.
            builder.AddMarkupContent(0, "<div class=\"info-title\">Active Data</div>");
            builder.OpenElement(1, "table");
            builder.AddAttribute(2, "class", "info-table");
            builder.OpenElement(3, "tbody");
            builder.OpenElement(4, "tr");
            RenderActivity(builder, 5, Device.Ethernet1, "Ethernet 1");
            RenderActivity(builder, 6, Device.Serial1, "Serial 1");
            // The USB labels add the serial port names from the device, interpolated freshly on
            // each render.
            RenderActivity(builder, 7, Device.USB1, $"USB1 ({Device.AppSerial1PortName})");
            builder.CloseElement();
            builder.OpenElement(8, "tr");
            RenderActivity(builder, 9, Device.Ethernet2, "Ethernet 2");
            RenderActivity(builder, 10, Device.Serial2, "Serial 2");
            RenderActivity(builder, 11, Device.USB2, $" USB2 ({Device.AppSerial2PortName})");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Shows the GPI states of both encoders. Each row repeats lift, bypass, decode and
            // encode for one encoder.
            builder.AddMarkupContent(12, "<div class=\"info-title\">General Purpose Inputs (GPI)</div>");
            builder.OpenElement(13, "table");
            builder.AddAttribute(14, "class", "info-table");
            builder.OpenElement(15, "tr");
            RenderActivity(builder, 16, Device.E1Lift, "Lift 1");
            RenderActivity(builder, 17, Device.E1Bypass, "Bypass 1");
            RenderActivity(builder, 18, Device.E1DecodeSw, "Decode 1");
            RenderActivity(builder, 19, Device.E1EncodeSw, "Encode 1");
            builder.CloseElement();
            builder.OpenElement(20, "tr");
            RenderActivity(builder, 21, Device.E2Lift, "Lift 2");
            RenderActivity(builder, 22, Device.E2Bypass, "Bypass 2");
            RenderActivity(builder, 23, Device.E2DecodeSw, "Decode 2");
            RenderActivity(builder, 24, Device.E2EncodeSw, "Encode 2");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(25, "<div class=\"info-title\">Faults and Status</div>");
            builder.OpenElement(26, "table");
            builder.AddAttribute(27, "class", "info-table");
            builder.OpenElement(28, "tbody");
            builder.OpenElement(29, "tr");
            // Faults go through RenderFault, which inverts the flag: a set fault shows red and a
            // clear one green.
            RenderFault(builder, 30, Device.Fault1, "Missing Supply");
            RenderFault(builder, 31, Device.Fault2, "Fan Fault");
            RenderFault(builder, 32, Device.Fault3, "Overtemp");
            builder.CloseElement();
            builder.OpenElement(33, "tr");
            RenderActivity(builder, 34, Device.Power1, "Power 1");
            RenderActivity(builder, 35, Device.Power2, "Power 2");
            builder.CloseElement();
            builder.OpenElement(36, "tr");
            RenderActivity(builder, 37, Device.AudioPresent, "Audio");
            RenderActivity(builder, 38, Device.USBAudio, "USB Audio");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(39, "<div class=\"info-title\">Versions</div>");
            builder.OpenElement(40, "table");
            builder.AddAttribute(41, "class", "info-table");
            // The header row is fixed markup, so it is emitted once as raw HTML rather than built
            // element by element.
            builder.AddMarkupContent(42, "<tr><th>Bootloader</th><th>Application</th><th>FPGA</th></tr>");
            builder.OpenElement(43, "tr");
            // RenderCell takes an object, and AddContent writes its text form into the cell.
            RenderCell(builder, 44, Device.BootloaderVersion);
            RenderCell(builder, 45, Device.AppVersion);
            RenderCell(builder, 46, Device.FpgaVersion);
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// An active state gives a filled green circle. An inactive one gives a two-tone circle in
        /// the default colour.
        /// </summary>
        private void RenderActivity(RenderTreeBuilder builder, int sequence, bool state, string label)
        {
            RenderIndicatorCell(builder, sequence, "icon-space", OnOffIcon(state), OnOffColor(state), true, "info-activity", label);
        }

        /// <summary>
        /// The icon is always a filled circle, and only the colour carries the state: green when
        /// fault is false, red when it is true.
        /// </summary>
        private void RenderFault(RenderTreeBuilder builder, int sequence, bool fault, string label)
        {
            RenderIndicatorCell(builder, sequence, "icon-space", Icons.Material.Filled.Circle, GreenRedColor(!fault), true, "info-activity", label);
        }

        /// <summary>
        /// Emits one table cell with an inline-flex div holding the icon and then the label. The
        /// label is placed inside a MudItem so labelClass can style it. The region keeps the
        /// internal sequence numbers 0 to 6 local to each call.
        /// </summary>
        private static void RenderIndicatorCell(RenderTreeBuilder builder, int sequence, string iconClass, string icon, Color color,
            bool small, string labelClass, string label)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "d-inline-flex");
            RenderIcon(builder, 3, iconClass, icon, color, small);
            builder.OpenComponent<MudItem>(4);
            builder.AddAttribute(5, "Class", labelClass);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Class and Size are added only when requested, but each keeps a fixed sequence number.
        /// Diffing therefore matches attributes correctly whether or not they are present. When
        /// small is false, MudIcon keeps its own default size.
        /// </summary>
        private static void RenderIcon(RenderTreeBuilder builder, int sequence, string? cssClass, string icon, Color color, bool small)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudIcon>(0);
            if (cssClass != null)
            {
                builder.AddAttribute(1, "Class", cssClass);
            }
            builder.AddAttribute(2, "Icon", icon);
            builder.AddAttribute(3, "Color", color);
            if (small)
            {
                builder.AddAttribute(4, "Size", Size.Small);
            }
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps any value in a td inside its own region, so callers only supply one sequence
        /// number per cell.
        /// </summary>
        private static void RenderCell(RenderTreeBuilder builder, int sequence, object? content)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.AddContent(1, content);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Also used by RenderFault with the fault flag negated, so "locked" there means "no
        /// fault".
        /// </summary>
        private Color GreenRedColor(bool Lock) // Green for Locked, Red for Unlocked
        {
            if (Lock == true)
            {
                return (Color.Success);
            }
            else
                return (Color.Error);
        }

        /// <summary>
        /// Any device-wide active fault forces a filled circle, even with no data. DataColor then
        /// colours that circle red.
        /// </summary>
        private string DataIcon(bool Data) // Filled circle for Device had Active fault
        {
            if (Device.ActiveFaults || Data == true)
            {
                return Icons.Material.Filled.Circle;
            }
            else
                return Icons.Material.TwoTone.Circle;
        }

        /// <summary>
        /// Colours are checked in priority order: any active fault gives red; otherwise both legacy
        /// data flags of the chosen encoder give yellow; otherwise the Data argument gives green;
        /// otherwise the default colour. For example, with no active faults and E1Data and E1DataN
        /// both true, encoder 1 shows yellow. Encoder 2 is still judged only by its own Data
        /// argument.
        /// </summary>
        private Color DataColor(bool Data, bool E1)
        {
            if (Device.ActiveFaults)
            {
                return (Color.Error); // Error (Red) for active faults
            }
            if (Device.E1Data && Device.E1DataN && E1 == true)
            {
                return (Color.Warning); // Yellow for legacy fault active
            }
            if (Device.E2Data && Device.E2DataN && E1 == false)
            {
                return (Color.Warning); // Yellow for legacy fault active
            }
            if (Data == true)
            {
                return (Color.Success); // Green for being Locked with no fault
            }
            return Color.Default; // Default for no Locked and no fault
        }

        /// <summary>
        /// Maps the raw standard byte. Values 0 to 3 get a trailing space so the format can follow,
        /// and any other value returns "Invalid" with no space.
        /// </summary>
        private string StandardString(byte standard)
        {
            switch (standard)
            {
                case 0:
                    return "SD ";

                case 1:
                    return "HD ";

                case 2:
                    return "3GB ";

                case 3:
                    return "3GA ";

                default:
                    return "Invalid";
            }
        }

        /// <summary>
        /// Maps the raw format byte for values 1 to 26. Zero and anything above 26 return
        /// "Invalid".
        /// </summary>
        private string FormatString(byte format)
        {
            switch (format)
            {
                case 1:
                    return "525I 59.94Hz";

                case 2:
                    return "625I 50Hz";

                case 3:
                    return "720P 60Hz";

                case 4:
                    return "720P 59.94Hz";

                case 5:
                    return "720P 50Hz";

                case 6:
                    return "720P 30Hz";

                case 7:
                    return "720P 29.97Hz";

                case 8:
                    return "720P 25Hz";

                case 9:
                    return "720P 24Hz";

                case 10:
                    return "720P  23.98Hz";

                case 11:
                    return "1080P 60Hz";

                case 12:
                    return "1080P 59.94Hz";

                case 13:
                    return "1080P 50Hz";

                case 14:
                    return "1080P 30Hz";

                case 15:
                    return "1080P 29.97Hz";

                case 16:
                    return "1080P 25Hz";

                case 17:
                    return "1080P 24Hz";

                case 18:
                    return "1080P 23.98Hz";

                case 19:
                    return "1080I 60Hz";

                case 20:
                    return "1080I 59.94Hz";

                case 21:
                    return "1080I 50Hz";

                case 22:
                    return "1080S 30Hz";

                case 23:
                    return "1080S 29.97Hz";

                case 24:
                    return "1080S 25Hz";

                case 25:
                    return "1080S 24Hz";

                case 26:
                    return "1080S 23.98Hz";

                default:
                    return "Invalid";
            }
        }

        /// <summary>
        /// Pairs with OnOffColor, so an indicator is either filled and green or two-tone and in the
        /// default colour.
        /// </summary>
        private string OnOffIcon(bool port)
        {
            if (port == true)
            {
                return Icons.Material.Filled.Circle;
            }
            else
                return Icons.Material.TwoTone.Circle;
        }

        /// <summary>
        /// The default colour for an inactive indicator leaves it uncoloured, not red, so idle is
        /// not shown as an error.
        /// </summary>
        private Color OnOffColor(bool port)
        {
            if (port == true)
            {
                return (Color.Success); // Green for Active Indicator
            }
            else
                return (Color.Default);
        }

        /// <summary>
        /// Any value without a case, including a number with no enum name, falls through to
        /// "UNTRANSLATED" plus the enum's ToString text. For an unnamed value that text is the
        /// number itself.
        /// </summary>
        private string ModeString(CurrentFieldMode mode) // Current Field Modes
        {
            switch (mode)
            {
                case CurrentFieldMode.None:
                    return "None";

                case CurrentFieldMode.Bypass:
                    return "Bypass";

                case CurrentFieldMode.Reencode:
                    return "Re-encode";

                case CurrentFieldMode.Null:
                    return "Null";

                case CurrentFieldMode.Ready:
                    return "Ready";

                case CurrentFieldMode.Insert:
                    return "Insert";

                case CurrentFieldMode.Newswire2:
                    return "Newswire 2";

                case CurrentFieldMode.Newswire3:
                    return "Newswire 3";

                case CurrentFieldMode.Bridge:
                    return "Bridge";

                case CurrentFieldMode.Test:
                    return "Test";

                case CurrentFieldMode.GpiBypass:
                    return "GPI bypass";
            }
            return $"UNTRANSLATED {mode}";
        }

        /// <summary>
        /// Values without a case fall through to "UNTRANSLATED" plus the enum text, the same as in
        /// ModeString.
        /// </summary>
        private string PortString(EncoderUART port)
        {
            switch (port)
            {
                case EncoderUART.None:
                    return "None";

                case EncoderUART.USB1:
                    return "USB 1";

                case EncoderUART.USB2:
                    return "USB 2";

                case EncoderUART.Serial1:
                    return "Serial 1";

                case EncoderUART.Serial2:
                    return "Serial 2";

                case EncoderUART.Ethernet1:
                    return "Ethernet 1";

                case EncoderUART.Ethernet2:
                    return "Ethernet 2";
            }
            return $"UNTRANSLATED {port}";
        }

        private string LiftString(LiftLines lift)
        {
            // Lift line text is only shown in ProgressiveCadence mode. In every other mode it is
            // an empty string, leaving just " Lift ".
            if (Device.Mode == DeviceMode.ProgressiveCadence)
            {
                // In this mode, each named lift line value maps to a label. Any other value,
                // including one with no name, returns "UNTRANSLATED" plus the enum text.
                switch (lift)
                {
                    case LiftLines.LowerTwo:
                        return "Lower 2 Lines";

                    case LiftLines.LowerThree:
                        return "Lower 3 Lines";

                    case LiftLines.LowerFour:
                        return "Lower 4 Lines";

                    case LiftLines.AllToTop:
                        return "to Top 4 Lines";
                }
                return $"UNTRANSLATED {lift}";
            }
            return ""; // Returns nothing if the Device Mode isn't Progressive Cadence
        }

        /// <summary>
        /// Once the page has initialization a subscribe is made to changed device numbers.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            // The handler hangs on the program-wide device manager, so the manager holds a
            // reference to this page until Dispose removes it.
            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Uses the null-forgiving operator, so the page expects to be rendered inside
            // MainLayout, which supplies itself as the cascading value. It sets the layout's Id,
            // title and in-app flag every time parameters arrive, then resolves the device for the
            // current Id.
            Layout!.Id = Id;
            Layout!.Title = "Information";
            Layout!.MustBeInApp = true;
            // Runs after each parameter change, so navigating to a different Id on the same page
            // instance swaps the device and its subscription.
            DeviceHasChanged();
        }

        /// <summary>
        /// Forces the page to render again when a property of the device changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // InvokeAsync queues the render on the renderer's synchronization context, whichever
            // thread raised the event.
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// If the device changed and we were using the default.  This page will display select the new 
        /// default device.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeviceManager_DefaultDeviceChanged(object? sender, EventArgs e)
        {
            // A page whose Id is a valid serial number keeps its device. Otherwise the lookup is
            // repeated, so the page can follow whatever device the manager now returns for that
            // Id.
            if (!DeviceManager.IsValidSerialNumber(Id))
            {
                // Runs DeviceHasChanged on the renderer's context, because it touches component
                // state and subscriptions.
                InvokeAsync(DeviceHasChanged);
            }
        }

        /// <summary>
        /// If the device that we were displaying isn't the device that is displayed
        /// 
        /// switch to the new device.
        /// </summary>
        private void DeviceHasChanged()
        {
            // The lookup and the reference comparison below mean a new device instance causes a
            // swap even when its serial number is unchanged.
            var newdevice = Program.DeviceManager.GetDeviceBySerialNumber(Id);
            if (Device != newdevice)
            {
                // The handler is removed from the old device first, so a device no longer shown
                // stops causing re-renders and handlers do not pile up.
                if (Device != null)
                {
                    Device.PropertyChanged -= Device_PropertyChanged;
                }
                Device = newdevice;
                // Assumes the lookup returned a device, because the null-forgiving operator skips
                // any check before subscribing.
                Device!.PropertyChanged += Device_PropertyChanged;
                // The device manager's event reaches this through InvokeAsync, so it runs on the
                // renderer's synchronization context either way.
                InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Unsubscribe from events
        /// </summary>
        public void Dispose()
        {
            // Removes the manager subscription added in OnInitialized, balancing the one in
            // OnInitialized.
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;
                // Clearing Device makes DeviceHasChanged treat any later lookup as a new device
                // and subscribe to it again.
                Device = null;
            }
        }
    }
}
