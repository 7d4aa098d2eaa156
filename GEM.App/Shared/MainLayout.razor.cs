/*
 * Renders the application shell in code: MudBlazor providers, an app bar with a title, a drawer
 * whose navigation menu depends on one selected device, and the routed page body. The selected
 * device is held only as a serial number in id; setting Id or calling TryUseDefaultDevice moves
 * the PropertyChanged subscription from the old device to the new one and then rerenders. Pages
 * receive this layout as a cascading value, so they can set Title and MustBeInApp. When
 * MustBeInApp is true and the device is not in App mode, an overlay with a spinner and a status
 * line covers the page. Device Id/Mode changes and device-name changes rerender through
 * InvokeAsync, so the render runs on the component's dispatcher whatever thread raised the event,
 * and Dispose removes both subscriptions.
 */
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Hosting;
using MudBlazor;
using Serilog;
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using static MudBlazor.Icons;
using static MudBlazor.Colors;
using MudBlazor.Utilities;

namespace GEM.App.Shared
{
    public class MainLayout : LayoutComponentBase, IDisposable
    {
        /// <summary>
        /// SVG group markup passed as the audio link's Icon in the same way as the MudBlazor Icons
        /// constants, which are also SVG fragment strings.
        /// </summary>
        private const string AudioIcon = "<g transform=\"translate(0.000000,24.000000) scale(0.016667,-0.016667)\" stroke=\"none\"><path d=\"M840 1186 l0 -63 63 -31 c159 -79 255 -262 227 -434 -21 -134 -111 -256 -227 -311 l-63 -29 0 -63 0 -63 46 14 c76 23 146 66 215 134 151 149 199 373 122 570 -60 156 -175 267 -330 321 l-53 18 0 -63z\"/><path d=\"M565 1050 l-150 -150 -117 0 -118 0 0 -180 0 -180 117 0 118 0 152 -152 153 -153 0 483 c0 265 -1 482 -3 482 -1 0 -70 -67 -152 -150z\"/><path d=\"M840 721 c0 -161 3 -241 10 -241 25 0 107 97 123 145 19 56 21 135 4 182 -18 49 -70 116 -105 136 l-32 18 0 -240z\"/></g>";

        /// <summary>
        /// Serial number of the selected device; 0 means no device is selected, which hides the
        /// device section of the menu and is the only state in which TryUseDefaultDevice acts.
        /// </summary>
        private long id;
        private string title;

        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private IWebHostEnvironment HostEnvironment { get; set; }

        private bool DrawerOpen { get; set; } = true;

        /// <summary>
        /// Looked up again on every access rather than cached, so once id is reassigned the next
        /// access already returns the new device; the unsubscribe-assign-subscribe sequences below
        /// depend on this.
        /// </summary>
        private GEM.Core.Device Device => Program.DeviceManager.GetDeviceBySerialNumber(this.id);

        /// <summary>
        /// True in every mode except App; it disables the numbered device links and, together with
        /// MustBeInApp, shows the overlay.
        /// </summary>
        private bool NotInApp => Device.Mode != GEM.Core.DeviceMode.App;

        private bool mustBeInApp = false;
        /// <summary>
        /// Set by child pages through the cascading value; a rerender is requested only when the
        /// value actually changes.
        /// </summary>
        public bool MustBeInApp
        {
            get => this.mustBeInApp;
            set
            {
                if (this.mustBeInApp != value)
                {
                    this.mustBeInApp = value;
                    this.StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Status line shown under the spinner in the overlay; any mode not listed falls to the
        /// default and shows "? " followed by the enum name.
        /// </summary>
        private string SearchText
        {
            get
            {
                switch (Device.Mode)
                {
                    case DeviceMode.Disconnected:
                        return "Searching for device";

                    case DeviceMode.FinalizingUpdate:
                    case DeviceMode.UpdatingApp:
                    case DeviceMode.UpdatingFpga:
                        return "Device is applying a firmware update";

                    case DeviceMode.ConnectingToBootloader:
                        return "Device is entering the bootloader";

                    case DeviceMode.Bootloader:
                        return "Device is in the bootloader";

                    case DeviceMode.ConnectingToApp:
                        return "Device is starting up";

                    default:
                        return $"? {Device.Mode}";
                }
            }
        }

        /// <summary>
        /// the device serial number as a hex string
        /// </summary>
        public string Id
        {
            // Formats as 12 zero-padded uppercase hex digits, e.g. id 2748 gives "000000000ABC";
            // this string is also the first segment of every device link.
            get => $"{this.id:X12}";
            set
            {
                // Parses invariant hex, so "000000000ABC" gives 2748 and a "0x" prefix fails to
                // parse; unparsable text, zero, and the already selected serial are all ignored,
                // so no subscription churn or rerender happens for them.
                if (long.TryParse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out long num) && num != 0 && num != this.id)
                {
                    // Unsubscribing before id changes targets the old device and subscribing after
                    // targets the new one; reversing the order would leave the handler on the
                    // wrong device.
                    this.Device.PropertyChanged -= this.Device_PropertyChanged;
                    this.id = num;
                    this.Device.PropertyChanged += this.Device_PropertyChanged;
                    this.StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Shown in the app bar; like the other setters it rerenders only on a real change.
        /// </summary>
        public string Title
        {
            get => title;
            set
            {
                if (this.title != value)
                {
                    this.title = value;
                    this.StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Only the device-name subscription is made here; the device subscription waits until a
        /// serial number is chosen.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            Program.DeviceNames.NamesChanged += this.DeviceNames_NamesChanged;
        }

        /// <summary>
        /// Theme and popover, dialog and snackbar providers are emitted as siblings ahead of
        /// MudLayout; the sequence numbers are fixed literals per position, which the renderer uses
        /// to diff, so gaps are harmless but values must not be computed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudThemeProvider>(0);
            builder.AddAttribute(1, "DefaultScrollbar", true);
            builder.AddAttribute(2, "Theme", this.theme);
            builder.CloseComponent();
            builder.OpenComponent<MudPopoverProvider>(3);
            builder.CloseComponent();
            builder.OpenComponent<MudDialogProvider>(4);
            builder.CloseComponent();
            builder.OpenComponent<MudSnackbarProvider>(6);
            builder.CloseComponent();
            builder.OpenComponent<MudLayout>(8);
            // Passed as a delegate, so BuildLayout runs each time MudLayout renders its child
            // content and reads current state then.
            builder.AddAttribute(9, "ChildContent", (RenderFragment)this.BuildLayout);
            builder.CloseComponent();
        }

        private void BuildLayout(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudAppBar>(0);
            builder.AddAttribute(1, "Elevation", 1);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)this.BuildAppBar);
            builder.CloseComponent();

            builder.OpenComponent<MudDrawer>(3);
            builder.AddAttribute(4, "Elevation", 2);
            builder.AddAttribute(5, "Class", "sidebar");
            builder.AddAttribute(6, "Open", this.DrawerOpen);
            // Writes the drawer's own open/close changes back into DrawerOpen so the menu button's
            // toggle starts from the real state.
            builder.AddAttribute(7, "OpenChanged", EventCallback.Factory.Create<bool>(this, value => { this.DrawerOpen = value; }));
            builder.AddAttribute(8, "ChildContent", (RenderFragment)this.BuildDrawer);
            builder.CloseComponent();

            builder.OpenComponent<MudMainContent>(9);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)this.BuildMainContent);
            builder.CloseComponent();
        }

        private void BuildAppBar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudIconButton>(0);
            builder.AddAttribute(1, "Icon", Icons.Material.Filled.Menu);
            builder.AddAttribute(2, "Color", Color.Inherit);
            builder.AddAttribute(3, "Edge", Edge.Start);
            // An EventCallback created with this as receiver rerenders this layout after the
            // handler, so the drawer gets the new Open value.
            builder.AddAttribute(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { this.DrawerOpen = !this.DrawerOpen; }));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(5);
            builder.AddAttribute(6, "Typo", Typo.h5);
            builder.AddAttribute(7, "Class", "ml-3");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(text => text.AddContent(0, this.Title)));
            builder.CloseComponent();
        }

        private void BuildDrawer(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddAttribute(1, "Align", Align.Center);
            builder.AddAttribute(2, "Typo", Typo.h4);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddMarkupContent(0, "<i><b>ORBIX</b></i>")));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(4);
            builder.AddAttribute(5, "Align", Align.Center);
            builder.AddAttribute(6, "Typo", Typo.h6);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Captioning Solutions")));
            builder.CloseComponent();

            builder.OpenComponent<MudNavMenu>(8);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)this.BuildNavMenu);
            builder.CloseComponent();
        }

        private void BuildNavMenu(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudNavLink>(0);
            builder.AddAttribute(1, "Match", NavLinkMatch.All);
            // An empty Href with exact matching targets the application's root page.
            builder.AddAttribute(2, "Href", "");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, "Devices")));
            builder.CloseComponent();

            // The device section, with its name caption and links, appears only once a device has
            // been selected.
            if (this.id != 0)
            {
                // Name and hex id are read once here and captured by the lambdas below; a blank or
                // whitespace name makes the caption fall back to the hex id.
                string name = Program.DeviceNames[this.id];
                string idStr = this.Id;

                builder.OpenComponent<MudDivider>(4);
                builder.AddAttribute(5, "Class", "mt-2");
                builder.CloseComponent();

                builder.OpenComponent<MudText>(6);
                builder.AddAttribute(7, "Class", "px-6 pt-3");
                builder.AddAttribute(8, "Typo", Typo.caption);
                builder.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(0, string.IsNullOrWhiteSpace(name) ? idStr : name)));
                builder.CloseComponent();

                // Read once for all links; Manual and Maintenance are passed false so they stay
                // enabled in any device mode.
                bool notInApp = this.NotInApp;
                // Hrefs are relative, such as "000000000ABC/encoder1", so they resolve against the
                // page's base URI.
                AddNavLink(builder, 10, Icons.Material.Outlined.Info, idStr, "Information", notInApp);
                AddNavLink(builder, 11, Icons.Material.Filled.LiveTv, idStr + "/encoder1", "1. Encoder 1 Options", notInApp);
                AddNavLink(builder, 12, Icons.Material.Filled.LiveTv, idStr + "/encoder2", "2. Encoder 2 Options", notInApp);
                AddNavLink(builder, 13, Icons.Material.Outlined.ClosedCaption, idStr + "/caption1", "3. Caption 1 Options", notInApp);
                AddNavLink(builder, 14, Icons.Material.Outlined.ClosedCaption, idStr + "/caption2", "4. Caption 2 Options", notInApp);
                AddNavLink(builder, 15, Icons.Material.Filled.Monitor, idStr + "/decoder1", "5. Decoder 1 Options", notInApp);
                AddNavLink(builder, 16, Icons.Material.Filled.Monitor, idStr + "/decoder2", "6. Decoder 2 Options", notInApp);
                AddNavLink(builder, 17, Icons.Material.Filled.MiscellaneousServices, idStr + "/gpi", "7. GPI Options", notInApp);
                AddNavLink(builder, 18, Icons.Material.Filled.Cable, idStr + "/ports", "8. Port Options", notInApp);
                AddNavLink(builder, 19, Icons.Material.Filled.NetworkCheck, idStr + "/network", "9. Network Options", notInApp);
                AddNavLink(builder, 20, AudioIcon, idStr + "/audio", "A. Audio Options", notInApp);
                AddNavLink(builder, 21, Icons.Material.Filled.HelpOutline, idStr + "/manual", "Manual", false);
                AddNavLink(builder, 22, Icons.Material.Filled.Build, idStr + "/maintenance", "Maintenance", false);
            }

            builder.OpenComponent<MudDivider>(23);
            builder.AddAttribute(24, "Class", "my-2");
            builder.CloseComponent();

            // Footer lines take their own sequence numbers after the device section, so they keep
            // stable positions whether or not that section is rendered.
            AddFooterText(builder, 25, text => text.AddContent(0, "Version A2 "));
            AddFooterText(builder, 26, text => text.AddContent(0, "(C) Copyright 2025"));
            AddFooterText(builder, 27, text => text.AddMarkupContent(0, "<i><b>ORBIX</b></i> Captioning Solutions"));

            // Diagnostic lines describing hosting mode and directories are added only in the
            // Development environment.
            if (this.HostEnvironment.IsDevelopment())
            {
                AddFooterText(builder, 28, text => text.AddContent(0, "Development environment"));
                if (WindowsServiceHelpers.IsWindowsService())
                {
                    AddFooterText(builder, 29, text => text.AddContent(0, "Running as a Windows service"));
                }
                else
                {
                    AddFooterText(builder, 30, text => text.AddContent(0, "Running as a normal application"));
                }
                AddFooterText(builder, 31, text =>
                {
                    text.AddContent(0, "Installed in ");
                    text.AddContent(1, AppContext.BaseDirectory);
                });
                AddFooterText(builder, 32, text =>
                {
                    text.AddContent(0, "Settings and logs in ");
                    text.AddContent(1, Program.SettingsDirectory);
                });
            }
        }

        private void BuildMainContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudContainer>(0);
            builder.AddAttribute(1, "MaxWidth", MaxWidth.Medium);
            builder.AddAttribute(2, "Class", "mt-6");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(content =>
            {
                // Cascades this layout instance to the routed page, which is how pages reach
                // Title, MustBeInApp, Id and TryUseDefaultDevice.
                content.OpenComponent<CascadingValue<MainLayout>>(0);
                content.AddAttribute(1, "Value", this);
                content.AddAttribute(2, "ChildContent", (RenderFragment)(body => body.AddContent(0, this.Body)));
                content.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudOverlay>(4);
            // Visible only when the current page requires App mode and the device is in any other
            // mode.
            builder.AddAttribute(5, "Visible", this.MustBeInApp && this.NotInApp);
            builder.AddAttribute(6, "LightBackground", true);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(overlay =>
            {
                overlay.OpenElement(0, "div");
                overlay.AddAttribute(1, "class", "mb-4");
                overlay.AddAttribute(2, "style", "text-align:center");
                overlay.OpenComponent<MudProgressCircular>(3);
                overlay.AddAttribute(4, "Indeterminate", true);
                overlay.CloseComponent();
                overlay.CloseElement();

                overlay.OpenComponent<MudText>(5);
                // SearchText is evaluated at render time, so a rerender triggered by a Mode change
                // updates the message.
                overlay.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, this.SearchText)));
                overlay.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The region gives each call its own sequence space, so the inner numbers 0 to 5 can
        /// repeat across calls while the caller's sequence keeps each link distinct for diffing.
        /// </summary>
        private static void AddNavLink(RenderTreeBuilder builder, int sequence, string icon, string href, string text, bool disabled)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudNavLink>(0);
            builder.AddAttribute(1, "Disabled", disabled);
            builder.AddAttribute(2, "Icon", icon);
            builder.AddAttribute(3, "Match", NavLinkMatch.All);
            builder.AddAttribute(4, "Href", href);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Uses a region for the same reason as AddNavLink, letting every footer line reuse inner
        /// sequences 0 to 3.
        /// </summary>
        private static void AddFooterText(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudText>(0);
            builder.AddAttribute(1, "Class", "mud-text-secondary ma-2");
            builder.AddAttribute(2, "Typo", Typo.body2);
            builder.AddAttribute(3, "ChildContent", content);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Acts only when no device is selected: it asks the manager for serial 0, takes that
        /// device's Id, and adopts it if nonzero, swapping subscriptions in the same order as the
        /// Id setter.
        /// </summary>
        public void TryUseDefaultDevice()
        {
            if (this.id == 0)
            {
                var id = Program.DeviceManager.GetDeviceBySerialNumber(0).Id;
                if (id != 0)
                {
                    this.Device.PropertyChanged -= this.Device_PropertyChanged;
                    this.id = id;
                    this.Device.PropertyChanged += this.Device_PropertyChanged;
                    this.StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Removes the subscription from whichever device the current id resolves to, then the name
        /// subscription made in OnInitialized.
        /// </summary>
        public void Dispose()
        {
            this.Device.PropertyChanged -= this.Device_PropertyChanged;
            Program.DeviceNames.NamesChanged -= this.DeviceNames_NamesChanged;
        }

        /// <summary>
        /// Only Id and Mode changes cause a rerender; Mode drives NotInApp, the overlay and
        /// SearchText, and other property changes are ignored.
        /// </summary>
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Id" || args.PropertyName == "Mode")
            {
                // InvokeAsync queues StateHasChanged on the component's dispatcher because this
                // handler can run outside the render context.
                this.InvokeAsync(this.StateHasChanged);
            }
        }

        private void DeviceNames_NamesChanged(object sender, EventArgs args)
        {
            // Rerenders so the drawer caption shows the updated name for the selected serial.
            this.InvokeAsync(this.StateHasChanged);
        }

        /// <summary>
        /// Custom light palette: dark drawer background with white text, and a nearly opaque white
        /// overlay colour used by the LightBackground overlay.
        /// </summary>
        MudTheme theme = new MudTheme()
        {
            PaletteLight = new PaletteLight()
            {
                DrawerBackground = "#3a0647",
                DrawerText = Colors.Shades.White,
                OverlayLight = "rgba(255,255,255,0.9)"
            }
        };
    }
}
