/*
 * Lets the user edit one device's decoder display settings: output, data recovery, font, colors,
 * opacity and video. The device is found by the serial number in the route, and each control
 * writes straight into that device's enum properties. The render tree is built by hand as a grid
 * of seven titled sections, filled with dropdowns or hover menus. Lifecycle hooks keep one
 * PropertyChanged subscription on whichever device is current, so changes made elsewhere repaint
 * the page, and Dispose removes that and the device-manager subscription.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using GEM.Core;
using MudBlazor;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor.Services;

namespace GEM.App.Pages
{
    [Route("/{Id}/decoder1")]
    public class Decoder1Options : ComponentBase, IDisposable
    {
        /// <summary>
        /// Serial number taken from the route; DeviceHasChanged looks the device up with it and the
        /// layout receives it too.
        /// </summary>
        [Parameter]
        public string Id { get; set; }

        /// <summary>
        /// Current device, replaced only by DeviceHasChanged; every control below reads its value
        /// from it and writes through it.
        /// </summary>
        private Device Device { get; set; }

        /// <summary>
        /// Each section gets its own sequence number, 3 to 9, inside the grid content, and every
        /// helper opens a region, so the helpers can restart their own numbering at 0 without
        /// clashing with one another.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "Class", "decoder");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                AddSection(grid, 3, "1. Decoder Output", section =>
                {
                    // Setter lambdas assign the chosen value directly to the device; nothing here
                    // checks or converts it.
                    AddSelect(section, 0, "Channel/Service", "mr-4", "width:9em", Device.E1DecodeSelect, value => Device.E1DecodeSelect = value);
                    AddSelect(section, 1, "Embedded Captions", null, "width:13em", Device.E1DecodeOutputCC, value => Device.E1DecodeOutputCC = value);
                });

                AddSection(grid, 4, "2. Data Recovery", section =>
                {
                    // The field shows the current mode's text; choosing an entry casts the enum to
                    // byte and back through SetRecoveryMode.
                    AddMenu<RecoveryMode>(section, 0, ModeString((byte)Device.E1RecoveryMode), "Mode", "block-9 mr-4",
                        item => SetRecoveryMode((byte)item), item => ModeString((byte)item));
                    // Each port entry is captioned with the connection configured for that port,
                    // so the menu lists connections rather than port numbers.
                    AddMenu<RecoveryPort>(section, 1, RecoveryUART((byte)Device.E1RecoveryPort), "Port", "block-13",
                        item => SetRecoveryPort((byte)item), item => RecoveryUART((byte)item));
                });

                AddSection(grid, 5, "3. Font", section =>
                {
                    AddSelect(section, 0, "Italics", "mr-4", "width:9em", Device.E1FontItalics, value => Device.E1FontItalics = value);
                    AddSelect(section, 1, "Underline", "mr-4", "width:13em", Device.E1FontUnderline, value => Device.E1FontUnderline = value);
                    AddSelect(section, 2, "Bold", null, "width:6em", Device.E1FontBold, value => Device.E1FontBold = value);
                });

                AddSection(grid, 6, "4. Foreground", section =>
                {
                    AddSelect(section, 0, "Color", "mr-4", "width:9em", Device.E1ForegroundColor, value => Device.E1ForegroundColor = value);
                    AddSelect(section, 1, "Opacity", null, "width:13em", Device.E1ForegroundOpacity, value => Device.E1ForegroundOpacity = value);
                });

                AddSection(grid, 7, "5. Background", section =>
                {
                    AddSelect(section, 0, "Color", "mr-4", "width:9em", Device.E1BackgroundColor, value => Device.E1BackgroundColor = value);
                    AddSelect(section, 1, "Opacity", null, "width:13em", Device.E1BackgroundOpacity, value => Device.E1BackgroundOpacity = value);
                });

                AddSection(grid, 8, "6. Window", section =>
                {
                    AddSelect(section, 0, "Color", "mr-4", "width:9em", Device.E1WindowColor, value => Device.E1WindowColor = value);
                    AddSelect(section, 1, "Opacity", null, "width:13em", Device.E1WindowOpacity, value => Device.E1WindowOpacity = value);
                });

                AddSection(grid, 9, "7. Decoded Video", section =>
                {
                    AddSelect(section, 0, "Output", "mr-4", "width:9em", Device.E1DecodeVid, value => Device.E1DecodeVid = value);
                });
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps a content fragment in a full-width grid item under a title bar; the caller's
        /// fragment renders inside a flex div, so its sequence numbers are independent of this
        /// method's.
        /// </summary>
        private static void AddSection(RenderTreeBuilder builder, int sequence, string title, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddAttribute(1, "Class", "d-inline-flex flex-wrap");
            builder.AddAttribute(2, "xs", 12);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                // The title is joined into raw markup rather than added as text content.
                item.AddMarkupContent(4, "<div class=\"prop-title-d\">" + title + "</div>");
                item.OpenElement(5, "div");
                item.AddAttribute(6, "class", "d-inline-flex");
                item.AddContent(7, content);
                item.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds an outlined dropdown listing every value of enum T, with the current value
        /// selected; a user choice is handed to setValue.
        /// </summary>
        private void AddSelect<T>(RenderTreeBuilder builder, int sequence, string label, string cssClass, string style, T value, Action<T> setValue) where T : struct, Enum
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudSelect<T>>(0);
            builder.AddAttribute(1, "Variant", Variant.Outlined);
            builder.AddAttribute(2, "Label", label);
            // When no CSS class is given, sequence 3 is simply skipped; the remaining numbers
            // still increase, which the diff requires.
            if (cssClass != null)
            {
                builder.AddAttribute(3, "Class", cssClass);
            }
            builder.AddAttribute(4, "Style", style);
            builder.AddAttribute(5, "Value", value);
            // Using this component as the receiver means Blazor re-renders the page after setValue
            // runs, so the new value shows without an explicit StateHasChanged.
            builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<T>(this, setValue));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(items =>
            {
                foreach (T option in Enum.GetValues<T>())
                {
                    // The same sequence number on each loop pass is the usual Blazor pattern; with
                    // no keys, items are matched by position when the list is diffed.
                    items.OpenComponent<MudSelectItem<T>>(8);
                    items.AddAttribute(9, "Value", option);
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Builds a hover menu whose activator is a read-only text field showing text; one entry
        /// per value of T calls select with that value, captioned by caption.
        /// </summary>
        private void AddMenu<T>(RenderTreeBuilder builder, int sequence, string text, string label, string cssClass, Action<T> select, Func<T, string> caption) where T : struct, Enum
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudMenu>(0);
            builder.AddAttribute(1, "FullWidth", true);
            builder.AddAttribute(2, "ActivationEvent", MouseEvent.MouseOver);
            builder.AddAttribute(3, "AnchorOrigin", Origin.BottomLeft);
            builder.AddAttribute(4, "ActivatorContent", (RenderFragment)(activator =>
            {
                activator.OpenComponent<MudTextField<string>>(5);
                // The text is computed when the page renders, so it changes only after a
                // re-render, such as the one that follows a menu click.
                activator.AddAttribute(6, "Text", text);
                activator.AddAttribute(7, "Label", label);
                activator.AddAttribute(8, "Variant", Variant.Outlined);
                activator.AddAttribute(9, "ReadOnly", true);
                activator.AddAttribute(10, "Class", cssClass);
                activator.CloseComponent();
            }));
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(items =>
            {
                foreach (T item in Enum.GetValues<T>())
                {
                    items.OpenComponent<MudMenuItem>(12);
                    // foreach gives each pass its own item variable, so each entry's closure calls
                    // select with its own value rather than the last one.
                    items.AddAttribute(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => select(item)));
                    items.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, caption(item))));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Values 0 to 4 get their own names; any other value, for example 7, reads "Normal Init".
        /// </summary>
        private string ModeString(byte Mode)
        {
            return Mode switch
            {
                0 => "Off",
                1 => "Normal",
                2 => "Tokenize",
                3 => "No Codes",
                4 => "Alternate",
                _ => "Normal Init"
            };
        }
        /// <summary>
        /// Values 0 to 4 are named directly; 5 and anything above read "Ethernet 2".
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
                _ => "Ethernet 2"
            };
        }
        /// <summary>
        /// A recovery port number picks which of the decoder's three port settings to describe. For
        /// example, with Port 1 and E1Port2 set to 2, the text is "Serial 1". Every value from 2
        /// upward reads E1Port3.
        /// </summary>
        private string RecoveryUART(byte Port)
        {
            return Port switch
            {
                0 => UARTString((byte)Device.E1Port1),
                1 => UARTString((byte)Device.E1Port2),
                _ => UARTString((byte)Device.E1Port3)
            };
        }
        /// <summary>
        /// The cast accepts any byte, including ones with no named RecoveryMode.
        /// </summary>
        private void SetRecoveryMode(byte Mode)
        {
            Device.E1RecoveryMode = (RecoveryMode)Mode;
        }
        private void SetRecoveryPort(byte Port)
        {
            Device.E1RecoveryPort = (RecoveryPort)Port;
        }

        /// <summary>
        /// The handler added here must be removed in Dispose, or the device manager keeps calling
        /// into a disposed page.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }
        /// <summary>
        /// Layout shared by the main layout; OnParametersSet writes the page id, title and flag
        /// into it.
        /// </summary>
        [CascadingParameter]
        public Shared.MainLayout Layout { get; set; }

        /// <summary>
        /// Runs before each render that follows a parameter change, so Device is assigned before
        /// BuildRenderTree first reads it.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            Layout.Id = Id;
            Layout.Title = "5. Decoder 1 Options";
            Layout.MustBeInApp = true;

            // device changed external to this page
            DeviceHasChanged();
        }

        /// <summary>
        /// The device may raise this event outside the renderer's context; InvokeAsync moves the
        /// repaint onto it, and the returned task is discarded.
        /// </summary>
        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Acts only when the page has no Id from the route.
        /// </summary>
        private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(Id))
            {
                // in this case, the ID is in the Parameters, so it cannot change
                // if there is a DefaultDefault property change, it is because of the addition or removal of a device

                // device changed external to this page
                _ = InvokeAsync(DeviceHasChanged);
            }
        }

        /// <summary>
        /// Device is compared by reference, so repeated calls with the same device leave a single
        /// subscription in place rather than adding another.
        /// </summary>
        private void DeviceHasChanged()
        {
            // retrieve just in case it has been removed!
            Device d = Program.DeviceManager.GetDeviceBySerialNumber(Id);
            if (Device != d)
            {
                if (Device != null)
                {
                    // unsubscribe from old device
                    Device.PropertyChanged -= Device_PropertyChanged;
                }

                Device = d;

                // subscribe to new device
                Device.PropertyChanged += Device_PropertyChanged;

                // update display
                _ = InvokeAsync(StateHasChanged);
            }
        }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        /// <summary>
        /// Removes both event subscriptions so neither the device manager nor the device keeps a
        /// reference to this page after it is removed.
        /// </summary>
        public void Dispose()
        {
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;

            if (Device != null)
            {
                // unsubscribe
                Device.PropertyChanged -= Device_PropertyChanged;
                Device = null;
            }
        }
    }
}
