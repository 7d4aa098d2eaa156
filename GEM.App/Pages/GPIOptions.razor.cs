/*
 * A routed Blazor page that shows and edits one device's GPI settings for two encoders, with its
 * markup built by hand in BuildRenderTree from small RenderFragment helpers. On each parameter set
 * it fills in the cascading layout and resolves the device by serial number through
 * Program.DeviceManager. It subscribes to that device's PropertyChanged and to the manager's
 * DefaultDeviceChanged, so outside changes lead to a re-render on the renderer's dispatcher.
 * Select controls write straight into Device properties, while the Mode and Port menus go through
 * the setter methods, and Dispose removes both subscriptions.
 */
using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System.ComponentModel;

namespace GEM.App.Pages
{
    /// <summary>
    /// The Id route segment is the serial number handed to GetDeviceBySerialNumber.
    /// </summary>
    [Route("/{Id}/gpi")]
    public class GPIOptions : ComponentBase, IDisposable
    {
        /// <summary>
        /// OnParametersSet writes to this without a null check, so the page has to render inside a
        /// layout that cascades a MainLayout.
        /// </summary>
        [CascadingParameter]
        public MainLayout Layout { get; set; }
        [Parameter]
        public string Id { get; set; }
        /// <summary>
        /// Set by DeviceHasChanged, which OnParametersSet runs before the first render, so
        /// BuildRenderTree can read it directly; Dispose clears it.
        /// </summary>
        private GEM.Core.Device Device { get; set; }
        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Codes 0 to 4 have their own names, and every other value falls to the default arm: 4
        /// gives "Ethernet 1", while 5 or 9 both give "Ethernet 2".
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
        /// ModeItems calls this for every EncoderMode value, so each value outside 0 to 5 is shown
        /// as "Newswire 3".
        /// </summary>
        private string ModeString(byte Mode) => Mode switch
        {
            0 => "Passthrough",
            1 => "Re-encode",
            2 => "Null",
            3 => "Ready",
            4 => "Insert",
            5 => "Newswire 2",
            _ => "Newswire 3",
        };

        /// <summary>
        /// FieldPort 0 to 2 picks one of encoder 1's three configured ports and names its UART, and
        /// 3 is the "None" choice from PortItems. For example, FieldPort 1 with E1Port2 equal to 2
        /// shows "Serial 1".
        /// </summary>
        private string E1FieldUART(byte FieldPort) => FieldPort switch
        {
            0 => UARTString((byte)Device.E1Port1),
            1 => UARTString((byte)Device.E1Port2),
            2 => UARTString((byte)Device.E1Port3),
            3 => "None",
            _ => "Unknown",
        };

        /// <summary>
        /// Same mapping as E1FieldUART, but it reads encoder 2's E2Port1 to E2Port3.
        /// </summary>
        private string E2FieldUART(byte FieldPort) => FieldPort switch
        {
            0 => UARTString((byte)Device.E2Port1),
            1 => UARTString((byte)Device.E2Port2),
            2 => UARTString((byte)Device.E2Port3),
            3 => "None",
            _ => "Unknown",
        };

        /// <summary>
        /// Called from the menu items built by ModeItems; the EventCallback created with this
        /// component as receiver re-renders the page after the click.
        /// </summary>
        private void SetE1GPIMode(EncoderMode Mode)
        {
            Device.E1GPIMode = Mode;
        }

        /// <summary>
        /// Port is a PortItems index, 0 to 2 for the listed ports or 3 for "None", cast straight to
        /// EncoderPort.
        /// </summary>
        private void SetE1GPIPort(byte Port)
        {
            Device.E1GPIPort = (EncoderPort)Port;
        }

        private void SetE2GPIMode(EncoderMode Mode)
        {
            Device.E2GPIMode = Mode;
        }

        private void SetE2GPIPort(byte Port)
        {
            Device.E2GPIPort = (EncoderPort)Port;
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Subscribed once per component instance; Dispose removes it so the long-lived manager
            // stops calling into a dead page.
            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // Rewritten on every parameter set, so moving to another device's route updates the
            // shared layout.
            Layout.Id = Id;
            Layout.Title = $"7. GPI Options";
            Layout.MustBeInApp = true;

            // Runs on every parameter set, so a change of the Id route parameter swaps the bound
            // device.
            DeviceHasChanged();
        }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // PropertyChanged can be raised off the renderer's thread, so StateHasChanged is
            // marshalled through InvokeAsync.
            InvokeAsync(StateHasChanged);
        }

        private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            // A page bound to an explicit serial number ignores default-device changes; only a
            // blank Id repeats the lookup.
            if (String.IsNullOrWhiteSpace(Id))
            {
                InvokeAsync(DeviceHasChanged);
            }
        }

        private void DeviceHasChanged()
        {
            var device = Program.DeviceManager.GetDeviceBySerialNumber(Id);
            // Compared by reference; when the lookup returns the same device nothing happens,
            // which keeps the handler from being subscribed twice.
            if (Device != device)
            {
                // Null on the first call, so there is nothing to unsubscribe.
                if (Device != null)
                {
                    Device.PropertyChanged -= Device_PropertyChanged;
                }

                Device = device;
                Device.PropertyChanged += Device_PropertyChanged;

                // The DefaultDeviceChanged event also reaches this path, through InvokeAsync, so it
                // runs in the render context either way.
                InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            // Mirrors OnInitialized and DeviceHasChanged so neither the manager nor the device
            // keeps this page alive.
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;

            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;

                Device = null;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are literal and unique within each fragment, so the renderer's diff
            // can match frames between renders; each helper fragment starts its own numbering.
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "Class", "gpi");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                grid.AddContent(3, Header("Encoder 1"));
                // Each Select reads the current Device value when it renders and writes the chosen
                // value back through its lambda.
                grid.AddContent(4, Row("1. GPI 1 Lift(Legalizer)",
                    Select("Lines", "mr-4", Device.E1GPILift, value => Device.E1GPILift = value, LiftItems)));
                grid.AddContent(5, Row("2. GPI 2 Bypass",
                    Select("Mode", "mr-5", Device.E1GPIBypass, value => Device.E1GPIBypass = value, BypassItems)));
                grid.AddContent(6, Row("3. GPI 3 Decoder 1 Switch",
                    Select("Channel/Service", "mr-4", Device.E1GPIDecoder, value => Device.E1GPIDecoder = value, DecoderItems)));
                // The Port menu lists encoder 1's three configured port names, with the entry
                // equal to E1F2Port disabled, plus "None".
                grid.AddContent(7, Row("4. GPI 4 Field 1 Switch",
                    Menu(ModeString((byte)Device.E1GPIMode), "Mode", "block-14 mr-4", Origin.BottomLeft, null, ModeItems(SetE1GPIMode)),
                    Menu(E1FieldUART((byte)Device.E1GPIPort), "Port", "block-9-5", Origin.BottomLeft, null,
                        PortItems(new[] { UARTString((byte)Device.E1Port1), UARTString((byte)Device.E1Port2), UARTString((byte)Device.E1Port3) },
                            Device.E1F2Port, SetE1GPIPort))));

                grid.AddContent(8, Header("Encoder 2"));
                grid.AddContent(9, Row("5. GPI 5 Lift(Legalizer)",
                    Select("Lines", "mr-4", Device.E2GPILift, value => Device.E2GPILift = value, LiftItems)));
                grid.AddContent(10, Row("6. GPI 6 Bypass",
                    Select("Mode", "mr-5", Device.E2GPIBypass, value => Device.E2GPIBypass = value, BypassItems)));
                grid.AddContent(11, Row("7. GPI 7 Decoder 2 Switch",
                    Select("Channel/Service", "mr-4", Device.E2GPIDecoder, value => Device.E2GPIDecoder = value, DecoderItems)));
                // Same controls as encoder 1, but these menus pass TopLeft as anchor and
                // BottomLeft as transform origin, where encoder 1 passes BottomLeft with no
                // transform origin.
                grid.AddContent(12, Row("8. GPI 8 Field 1 Switch",
                    Menu(ModeString((byte)Device.E2GPIMode), "Mode", "block-14 mr-4", Origin.TopLeft, Origin.BottomLeft, ModeItems(SetE2GPIMode)),
                    Menu(E2FieldUART((byte)Device.E2GPIPort), "Port", "block-9-5", Origin.TopLeft, Origin.BottomLeft,
                        PortItems(new[] { UARTString((byte)Device.E2Port1), UARTString((byte)Device.E2Port2), UARTString((byte)Device.E2Port3) },
                            Device.E2F2Port, SetE2GPIPort))));
            }));
            builder.CloseComponent();
        }

        private static RenderFragment Header(string text) => builder =>
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "class", "info-gpi");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
            builder.CloseComponent();
        };

        /// <summary>
        /// Lays out a fixed-width title followed by the controls in one flex row that spans all 12
        /// grid columns.
        /// </summary>
        private static RenderFragment Row(string title, params RenderFragment[] controls) => builder =>
        {
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "Class", "d-inline-flex flex-wrap");
            builder.AddAttribute(2, "xs", 12);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(4, "div");
                item.AddAttribute(5, "class", "prop-title-d");
                item.AddAttribute(6, "Style", "width:12.5em");
                item.AddContent(7, title);
                item.CloseElement();
                item.OpenElement(8, "div");
                item.AddAttribute(9, "class", "d-inline-flex");
                // Every control shares sequence 10; this is allowed because the frames come from a
                // loop over the same call site.
                foreach (var control in controls)
                {
                    item.AddContent(10, control);
                }
                item.CloseElement();
            }));
            builder.CloseComponent();
        };

        /// <summary>
        /// Because the ValueChanged callback has this component as receiver, the page re-renders
        /// after setValue and reads the new value from Device again.
        /// </summary>
        private RenderFragment Select<T>(string label, string margin, T value, Action<T> setValue, RenderFragment items) => builder =>
        {
            builder.OpenComponent<MudSelect<T>>(0);
            builder.AddAttribute(1, "Variant", Variant.Outlined);
            builder.AddAttribute(2, "Label", label);
            builder.AddAttribute(3, "Class", margin);
            builder.AddAttribute(4, "Style", "width:14em");
            builder.AddAttribute(5, "Value", value);
            builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<T>(this, setValue));
            builder.AddAttribute(7, "ChildContent", items);
            builder.CloseComponent();
        };

        /// <summary>
        /// When text is null, no ChildContent is added; DecoderItems relies on this and passes no
        /// text.
        /// </summary>
        private static RenderFragment SelectItem<T>(T value, string text = null) => builder =>
        {
            builder.OpenComponent<MudSelectItem<T>>(0);
            builder.AddAttribute(1, "Value", value);
            if (text != null)
            {
                builder.AddAttribute(2, "ChildContent", (RenderFragment)(content => content.AddContent(3, text)));
            }
            builder.CloseComponent();
        };

        private static RenderFragment LiftItems => builder =>
        {
            builder.AddContent(0, SelectItem(LiftLines.LowerTwo, "Lower two lines"));
            builder.AddContent(1, SelectItem(LiftLines.LowerThree, "Lower three lines"));
            builder.AddContent(2, SelectItem(LiftLines.LowerFour, "Lower four lines"));
            builder.AddContent(3, SelectItem(LiftLines.AllToTop, "All to top lines"));
        };

        private static RenderFragment BypassItems => builder =>
        {
            builder.AddContent(0, SelectItem(BypassSetting.Software, "Software(encoder)"));
            builder.AddContent(1, SelectItem(BypassSetting.Hardware, "Hardware(relay)"));
        };

        private static RenderFragment DecoderItems => builder =>
        {
            // Lists every DecodeSelect value in the order Enum.GetValues returns it.
            foreach (var decoder in Enum.GetValues<DecodeSelect>())
            {
                builder.AddContent(0, SelectItem(decoder));
            }
        };

        /// <summary>
        /// A read-only outlined text field shows the current choice and opens the menu on
        /// mouse-over. TransformOrigin is only set when a value is given, otherwise MudMenu's own
        /// default applies.
        /// </summary>
        private static RenderFragment Menu(string text, string label, string cssClass, Origin anchorOrigin, Origin? transformOrigin, RenderFragment items) => builder =>
        {
            builder.OpenComponent<MudMenu>(0);
            builder.AddAttribute(1, "FullWidth", true);
            builder.AddAttribute(2, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(3, "AnchorOrigin", anchorOrigin);
            if (transformOrigin.HasValue)
            {
                builder.AddAttribute(4, "TransformOrigin", transformOrigin.Value);
            }
            builder.AddAttribute(5, "ActivatorContent", (RenderFragment)(activator =>
            {
                activator.OpenComponent<MudTextField<string>>(6);
                activator.AddAttribute(7, "Text", text);
                activator.AddAttribute(8, "Label", label);
                activator.AddAttribute(9, "Variant", Variant.Outlined);
                activator.AddAttribute(10, "ReadOnly", true);
                activator.AddAttribute(11, "Class", cssClass);
                activator.CloseComponent();
            }));
            builder.AddAttribute(12, "ChildContent", items);
            builder.CloseComponent();
        };

        private RenderFragment MenuItem(string text, bool disabled, Action onClick) => builder =>
        {
            builder.OpenComponent<MudMenuItem>(0);
            builder.AddAttribute(1, "Disabled", disabled);
            builder.AddAttribute(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, text)));
            builder.CloseComponent();
        };

        private RenderFragment ModeItems(Action<EncoderMode> setMode) => builder =>
        {
            foreach (var mode in Enum.GetValues<EncoderMode>())
            {
                // The foreach variable is new on each iteration, so each lambda captures its own
                // mode.
                builder.AddContent(0, MenuItem(ModeString((byte)mode), false, () => setMode(mode)));
            }
        };

        private RenderFragment PortItems(string[] portNames, EncoderPort field2Port, Action<byte> setPort) => builder =>
        {
            // Port is a byte, so this loop assumes fewer than 256 names; the page always passes
            // three.
            for (byte port = 0; port < portNames.Length; port++)
            {
                // The for variable is shared by all iterations, so it is copied first. Without the
                // copy, all three items would call setPort(3) after the loop ends.
                var selected = port;
                // The port already used by field 2 is disabled. For example, with E1F2Port equal
                // to 1, the second entry cannot be picked.
                builder.AddContent(0, MenuItem(portNames[port], (byte)field2Port == port, () => setPort(selected)));
            }
            // "None" sets 3, which E1FieldUART and E2FieldUART show as "None"; it is never
            // disabled.
            builder.AddContent(1, MenuItem("None", false, () => setPort(3)));
        };
    }
}
