/*
 * Shows and edits the first encoder's settings for the device chosen by the route Id, building a
 * MudBlazor grid by hand in BuildRenderTree instead of markup. Each row reads its current value
 * straight from Device at render time and writes the user's choice back through a setter lambda.
 * The page re-renders whenever the device raises PropertyChanged, marshalled through InvokeAsync.
 * OnInitialized subscribes to the manager's default-device event, OnParametersSet updates the
 * shared layout and resolves the device, and Dispose removes both subscriptions. The builder
 * helpers each wrap their output in a region so their frames can be numbered from zero.
 */
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Serilog;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.App.Pages
{
    /// <summary>
    /// The first URL segment binds to Id, which OnParametersSet passes to the device lookup.
    /// </summary>
    [Route("/{Id}/encoder1")]
    public class Encoder1Options : ComponentBase, IDisposable
    {
        /// <summary>
        /// Supplied by the enclosing layout; OnParametersSet writes the Id, page title and
        /// MustBeInApp flag to it on every parameter update.
        /// </summary>
        [CascadingParameter]
        public Shared.MainLayout Layout { get; set; } = null!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;

        /// <summary>
        /// Serial number used for the device lookup; when it is null or whitespace, the page also
        /// reloads its device whenever the manager's default device changes.
        /// </summary>
        [Parameter]
        public string? Id { get; set; }

        /// <summary>
        /// The device being shown. Its PropertyChanged handler stays attached while it is held
        /// here, moves to a new device in DeviceHasChanged and is removed in Dispose.
        /// </summary>
        private Device? Device { get; set; }
        /// <summary>
        /// Used as callbacks by the mode menus. Because AddModeMenu creates the click callback with
        /// this component as receiver, Blazor re-renders after the click as well.
        /// </summary>
        private void SetField1Mode(EncoderMode Mode) { Device.E1F1Mode = Mode; }
        private void SetField2Mode(EncoderMode Mode) { Device.E1F2Mode = Mode; }
        /// <summary>
        /// Port values 0–2 select one of the encoder's three UART slots and 3 means no port;
        /// AddPortMenu only ever passes these four values.
        /// </summary>
        private void SetField1Port(byte Port) { Device.E1F1Port = (EncoderPort)Port; }
        private void SetField2Port(byte Port) { Device.E1F2Port = (EncoderPort)Port; }

        /// <summary>
        /// Values 0–4 get their own names and any other byte falls to the default, so both 5 and 9
        /// display as "Ethernet 2".
        /// </summary>
        private string UARTString(byte UART)
        {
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
        /// <summary>
        /// Receives an EncoderMode cast to byte. Values 6 and above all display as "Newswire 3",
        /// including every enum value AddModeMenu lists from 6 upward.
        /// </summary>
        private string ModeString(byte Mode)
        {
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
        /// <summary>
        /// A field port is an index into the slots E1Port1–E1Port3, so it resolves in two steps.
        /// For example, field port 1 with E1Port2 set to 2 reads E1Port2 and shows "Serial 1".
        /// </summary>
        private string FieldUART(byte FieldPort)
        {
            return FieldPort switch
            {
                0 => UARTString((byte)Device.E1Port1),
                1 => UARTString((byte)Device.E1Port2),
                2 => UARTString((byte)Device.E1Port3),
                3 => "None",
                _ => "Unknown",
            };
        }
        /// <summary>
        /// The getter reflects the device's E1Test, so the switch shows what the device reports
        /// rather than what was clicked. The setter starts the device call on the thread pool and
        /// returns without waiting, and any failure is logged instead of reaching the UI.
        /// </summary>
        private bool CaptionTestSwitch
        {
            get => Device.E1Test;
            set => _ = Task.Run(async () =>
            {
                try
                {
                    // The token cancels after 100 ms, bounding how long the device call may run;
                    // the using disposes the source when the call ends.
                    using var Cts = new CancellationTokenSource(100);
                    await Device.SetCaption1TestEnabledAsync(value, Cts.Token);
                }
                catch (Exception Ex)
                {
                    // Catches a cancellation caused by the 100 ms timeout as well as other
                    // failures; the {Enabled} placeholder records the requested state as a
                    // structured property.
                    Log.Error(Ex, "Exception from SetCaptionTestEnabledAsync({Enabled})", value);
                }
            });
        }

        /// <summary>
        /// Sequence numbers must stay the same for the same source position across renders so
        /// Blazor can diff the tree. The grid's rows use 3–11, and each helper opens a region so
        /// its inner numbering starts again at 0.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "Class", "encoder");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                AddItem(grid, 3, "1. Field 1 Encoder", null, item =>
                {
                    item.OpenElement(0, "div");
                    item.AddAttribute(1, "class", "d-inline-flex");
                    // The getter is passed as a delegate so the menu's activator reads the mode
                    // when it renders, not when this row is built.
                    AddModeMenu(item, 2, () => Device.E1F1Mode, SetField1Mode);
                    // Passing the other field's port lets the menu disable the slot Field 2
                    // already uses; Field 2's row passes the reverse, so the two fields cannot
                    // share slots 0–2.
                    AddPortMenu(item, 3, () => Device.E1F1Port, () => Device.E1F2Port, SetField1Port);
                    item.CloseElement();
                });

                AddItem(grid, 4, "2. Field 2 Encoder", null, item =>
                {
                    item.OpenElement(0, "div");
                    item.AddAttribute(1, "class", "d-inline-flex");
                    AddModeMenu(item, 2, () => Device.E1F2Mode, SetField2Mode);
                    AddPortMenu(item, 3, () => Device.E1F2Port, () => Device.E1F1Port, SetField2Port);
                    item.CloseElement();
                });

                AddItem(grid, 5, "3. Service 1 Transcoder", null, item =>
                {
                    item.OpenElement(0, "div");
                    item.AddAttribute(1, "class", "d-inline-flex");
                    // The current value is read now, and changes are written back through the
                    // lambda; there is no two-way binding.
                    AddSelect(item, 2, "Channel", "mr-4", "width:11em", Device.E1S1Channel, value => Device.E1S1Channel = value);
                    AddSelect(item, 3, "Language", null, "width:9.5em", Device.E1S1Language, value => Device.E1S1Language = value);
                    item.CloseElement();
                });

                AddItem(grid, 6, "4. Service 2 Transcoder", null, item =>
                {
                    item.OpenElement(0, "div");
                    item.AddAttribute(1, "class", "d-inline-flex");
                    AddSelect(item, 2, "Channel", "mr-4", "width:11em", Device.E1S2Channel, value => Device.E1S2Channel = value);
                    AddSelect(item, 3, "Language", null, "width:9.5em", Device.E1S2Language, value => Device.E1S2Language = value);
                    item.CloseElement();
                });

                AddItem(grid, 7, "5. Captions on SDI IN 1", null, item =>
                    AddSelect(item, 0, "Incoming", null, "width:11em", Device.E1InCaption, value => Device.E1InCaption = value));

                AddItem(grid, 8, "6. Active Caption Timer", null, item =>
                {
                    item.OpenElement(0, "div");
                    // Yield hides the "Unavailable" text and Pass hides the numeric field;
                    // any other value shows both.
                    item.AddAttribute(1, "class", Device.E1InCaption == IncomingCaption.Yield ? "d-none" : "prop-title-d");
                    item.AddContent(2, "Unavailable");
                    item.CloseElement();
                    // Input is limited to 1–16 seconds in steps of 1. The shown value always comes
                    // from E1ActTimer, and edits reach it only through ValueChanged.
                    item.OpenComponent<MudNumericField<int>>(3);
                    item.AddAttribute(4, "Class", Device.E1InCaption == IncomingCaption.Pass ? "d-none" : "mr-4");
                    item.AddAttribute(5, "Label", "Seconds");
                    item.AddAttribute(6, "Variant", Variant.Outlined);
                    item.AddAttribute(7, "Style", "width:9.5em");
                    item.AddAttribute(8, "Step", 1);
                    item.AddAttribute(9, "Min", 1);
                    item.AddAttribute(10, "Max", 16);
                    item.AddAttribute(11, "Value", Device.E1ActTimer);
                    item.AddAttribute(12, "ValueChanged", EventCallback.Factory.Create<int>(this, value => Device.E1ActTimer = value));
                    item.CloseComponent();
                });

                AddItem(grid, 9, "7. Commands Ignored", null, item =>
                    AddSelect(item, 0, "Ignore", null, "width:11em", Device.E1IgnoredCommands, value => Device.E1IgnoredCommands = value));

                AddItem(grid, 10, "8. Bypass", null, item =>
                    AddSelect(item, 0, "Bypass", null, "width:11em", Device.E1BypassCommand, value => Device.E1BypassCommand = value));

                // This is the only row that sets a title style, giving this title a fixed 15em
                // width.
                AddItem(grid, 11, "9. Caption Encoder Test", "width:15em", item =>
                {
                    item.OpenElement(0, "div");
                    item.AddAttribute(1, "class", "d-inline-flex");
                    item.OpenComponent<MudSwitch<bool>>(2);
                    item.AddAttribute(3, "Color", Color.Info);
                    // Both the switch position and the ON/OFF label read the getter, so both
                    // follow E1Test rather than the last click.
                    item.AddAttribute(4, "Value", CaptionTestSwitch);
                    item.AddAttribute(5, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => CaptionTestSwitch = value));
                    item.AddAttribute(6, "ChildContent", (RenderFragment)(label => label.AddContent(0, CaptionTestSwitch ? "ON" : "OFF")));
                    item.CloseComponent();
                    item.CloseElement();
                });
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one full-width row (xs 12) with a title div followed by the row's content.
        /// Skipping sequence 2 when titleStyle is null is allowed because each sequence number only
        /// has to stay tied to its source line.
        /// </summary>
        private static void AddItem(RenderTreeBuilder builder, int sequence, string title, string? titleStyle, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "Class", "d-inline-flex flex-wrap");
            builder.AddAttribute(2, "xs", 12);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenElement(0, "div");
                item.AddAttribute(1, "class", "prop-title-d");
                if (titleStyle is not null)
                    item.AddAttribute(2, "style", titleStyle);
                item.AddContent(3, title);
                item.CloseElement();
                item.AddContent(4, content);
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds the outlined read-only text field that both menus use as their hover target; it
        /// shows the current value and cannot be typed into.
        /// </summary>
        private static void AddReadOnlyField(RenderTreeBuilder builder, string text, string label, string cssClass)
        {
            builder.OpenComponent<MudTextField<string>>(0);
            builder.AddAttribute(1, "Text", text);
            builder.AddAttribute(2, "Label", label);
            builder.AddAttribute(3, "Variant", Variant.Outlined);
            builder.AddAttribute(4, "ReadOnly", true);
            builder.AddAttribute(5, "Class", cssClass);
            builder.CloseComponent();
        }

        /// <summary>
        /// The menu opens on mouse-over and lists every EncoderMode value. Each item's click passes
        /// the mode captured in that loop pass to setMode, since a foreach variable is a fresh
        /// variable in each pass.
        /// </summary>
        private void AddModeMenu(RenderTreeBuilder builder, int sequence, Func<EncoderMode> getMode, Action<EncoderMode> setMode)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudMenu>(0);
            builder.AddAttribute(1, "FullWidth", true);
            builder.AddAttribute(2, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(3, "AnchorOrigin", Origin.BottomLeft);
            builder.AddAttribute(4, "ActivatorContent", (RenderFragment)(activator =>
                AddReadOnlyField(activator, ModeString((byte)getMode()), "Mode", "block-11 mr-4")));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(menu =>
            {
                // Every item reuses sequence 0 because one source line emits all of them, and
                // Blazor matches them by position.
                foreach (var mode in Enum.GetValues<EncoderMode>())
                {
                    menu.OpenComponent<MudMenuItem>(0);
                    menu.AddAttribute(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => setMode(mode)));
                    menu.AddAttribute(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, ModeString((byte)mode))));
                    menu.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Lists the three UART slots under their configured names plus "None". The slot the other
        /// field uses is disabled: if Field 2 is on slot 1, item 1 in Field 1's menu is disabled.
        /// "None" is never disabled.
        /// </summary>
        private void AddPortMenu(RenderTreeBuilder builder, int sequence, Func<EncoderPort> getPort, Func<EncoderPort> getOtherPort, Action<byte> setPort)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudMenu>(0);
            builder.AddAttribute(1, "FullWidth", true);
            builder.AddAttribute(2, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(3, "AnchorOrigin", Origin.BottomLeft);
            builder.AddAttribute(4, "ActivatorContent", (RenderFragment)(activator =>
                AddReadOnlyField(activator, FieldUART((byte)getPort()), "Port", "block-9-5")));
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(menu =>
            {
                AddPortItem(menu, 0, (byte)getOtherPort() == 0, () => setPort(0), UARTString((byte)Device.E1Port1));
                AddPortItem(menu, 1, (byte)getOtherPort() == 1, () => setPort(1), UARTString((byte)Device.E1Port2));
                AddPortItem(menu, 2, (byte)getOtherPort() == 2, () => setPort(2), UARTString((byte)Device.E1Port3));
                AddPortItem(menu, 3, false, () => setPort(3), "None");
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The region gives each of the four port items its own scope, so each item's frames can be
        /// numbered from 0.
        /// </summary>
        private void AddPortItem(RenderTreeBuilder builder, int sequence, bool disabled, Action onClick, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudMenuItem>(0);
            builder.AddAttribute(1, "Disabled", disabled);
            builder.AddAttribute(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(label => label.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Works for any enum: the options are generated from Enum.GetValues, and the optional
        /// class attribute keeps its sequence 3 whether or not it is added.
        /// </summary>
        private void AddSelect<T>(RenderTreeBuilder builder, int sequence, string label, string? cssClass, string style, T value, Action<T> setValue)
            where T : struct, Enum
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudSelect<T>>(0);
            builder.AddAttribute(1, "Variant", Variant.Outlined);
            builder.AddAttribute(2, "Label", label);
            if (cssClass is not null)
                builder.AddAttribute(3, "Class", cssClass);
            builder.AddAttribute(4, "Style", style);
            builder.AddAttribute(5, "Value", value);
            builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<T>(this, setValue));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(options =>
            {
                foreach (var option in Enum.GetValues<T>())
                {
                    options.OpenComponent<MudSelectItem<T>>(0);
                    options.AddAttribute(1, "Value", option);
                    options.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }


        /// <summary>
        /// The handler is attached once per component instance and removed in Dispose.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        /// <summary>
        /// Runs after the first render setup and again whenever the route Id changes, so both the
        /// layout details and the resolved device follow the current URL.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            Layout.Id = Id;
            Layout.Title = "1. Encoder 1 Options";
            Layout.MustBeInApp = true;
            DeviceHasChanged();
        }

        /// <summary>
        /// Devices may raise PropertyChanged off the renderer's synchronization context, so
        /// StateHasChanged is sent through InvokeAsync; the returned task is not awaited.
        /// </summary>
        private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e) =>
            _ = InvokeAsync(StateHasChanged);

        /// <summary>
        /// Pages opened with an explicit Id ignore this event; for a blank Id, the lookup is redone
        /// on the renderer's context.
        /// </summary>
        private void DeviceManager_DefaultDeviceChanged(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Id))
                _ = InvokeAsync(DeviceHasChanged);
        }

        /// <summary>
        /// The reference check means a lookup that returns the same object changes nothing, so the
        /// handler is never attached twice. The old device is unhooked before the switch so it
        /// stops triggering renders.
        /// </summary>
        private void DeviceHasChanged()
        {
            var NewDevice = Program.DeviceManager.GetDeviceBySerialNumber(Id);
            if (!ReferenceEquals(Device, NewDevice))
            {
                if (Device is not null)
                    Device.PropertyChanged -= Device_PropertyChanged;

                Device = NewDevice;

                Device.PropertyChanged += Device_PropertyChanged;
                _ = InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// The device manager is reached through the static Program and outlives this page, so
        /// removing the handler here stops it from keeping the disposed page alive or calling into
        /// it.
        /// </summary>
        public void Dispose()
        {
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
            if (Device is not null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;
                Device = null;
            }
        }
    }
}
