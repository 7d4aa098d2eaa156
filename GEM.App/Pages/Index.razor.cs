/*
 * Backs the root page titled Devices. It turns raw device codes into display text and rerenders
 * when device state changes. OnInitialized subscribes to property changes on each device, to the
 * manager's collection changes and to name changes. Each handler queues StateHasChanged through
 * InvokeAsync, because events can arrive off the renderer's dispatcher. Devices added later are
 * subscribed in the collection handler, and Dispose removes the subscriptions from the shared
 * static Program objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace GEM.App.Pages
{
    [Route("/")]
    public partial class Index : ComponentBase, IDisposable
    {
        /// <summary>
        /// Only changes to these property names trigger a rerender, so other notifications raised
        /// by a device cause no render.
        /// </summary>
        private static readonly HashSet<string> observedProperties = new HashSet<string> {
            nameof(Device.Mode),
            nameof(Device.E1Data),
            nameof(Device.E2Data),
            nameof(Device.CurrentE1F1Mode),
            nameof(Device.CurrentE1F2Mode),
            nameof(Device.CurrentE2F1Mode),
            nameof(Device.CurrentE2F2Mode),
            nameof(Device.E1Locked),
            nameof(Device.E1Standard),
            nameof(Device.E1Format),
            nameof(Device.E2Locked),
            nameof(Device.E2Standard),
            nameof(Device.E2Format),
            nameof(Device.UpdateProgress)
        };

        /// <summary>
        /// Supplied by the enclosing MainLayout. OnParametersSet dereferences it without a check,
        /// so the page must render inside that layout.
        /// </summary>
        [CascadingParameter]
        public MainLayout Layout { get; set; }

        private string StandardString(byte standard)
        {
            // Maps a two-bit code, so 0b10 gives "3GB ". Each valid label ends with a space, and
            // any value above 3 falls through to "Invalid ".
            return standard switch
            {
                0b00 => "SD ",
                0b01 => "HD ",
                0b10 => "3GB ",
                0b11 => "3GA ",
                _ => "Invalid ",
            };
        }

        private string FormatString(byte format)
        {
            // Codes 1 through 26 each map to a label. Zero and anything above 26 give "Invalid".
            return format switch
            {
                1 => "525I 59.94Hz",
                2 => "625I 50Hz",
                3 => "720P 60Hz",
                4 => "720P 59.94Hz",
                5 => "720P 50Hz",
                6 => "720P 30Hz",
                7 => "720P 29.97Hz",
                8 => "720P 25Hz",
                9 => "720P 24Hz",
                10 => "720P  23.98Hz",
                11 => "1080P 60Hz",
                12 => "1080P 59.94Hz",
                13 => "1080P 50Hz",
                14 => "1080P 30Hz",
                15 => "1080P 29.97Hz",
                16 => "1080P 25Hz",
                17 => "1080P 24Hz",
                18 => "1080P 23.98Hz",
                19 => "1080I 60Hz",
                20 => "1080I 59.94Hz",
                21 => "1080I 50Hz",
                22 => "1080S 30Hz",
                23 => "1080S 29.97Hz",
                24 => "1080S 25Hz",
                25 => "1080S 24Hz",
                26 => "1080S 23.98Hz",
                _ => "Invalid"
            };
        }

        private string ModeString(CurrentFieldMode mode)
        {
            // Enum members not listed here, or integers cast to the enum, give "Invalid".
            return mode switch
            {
                CurrentFieldMode.None => "None",
                CurrentFieldMode.Bypass => "Bypass",
                CurrentFieldMode.Reencode => "Re-enc",
                CurrentFieldMode.Null => "Null",
                CurrentFieldMode.Ready => "Ready",
                CurrentFieldMode.Insert => "Insert",
                CurrentFieldMode.Newswire2 => "Nwswr 2",
                CurrentFieldMode.Newswire3 => "Nwswr 3",
                CurrentFieldMode.Bridge => "Bridge",
                CurrentFieldMode.Test => "Test",
                CurrentFieldMode.GpiBypass => "GPI Byp",
                _ => "Invalid"
            };
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Subscribes the devices present now. Devices added later are subscribed in
            // DeviceManager_CollectionChanged.
            foreach (var device in Program.DeviceManager) {
                device.PropertyChanged += Device_PropertyChanged;
            }
            Program.DeviceManager.CollectionChanged += DeviceManager_CollectionChanged;
            Program.DeviceNames.NamesChanged += DeviceNames_NamesChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Runs every time parameters are set, not only once, so the title, flag and
            // default-device attempt are reapplied each time.
            Layout.Title = "Devices";
            Layout.MustBeInApp = false;
            Layout.TryUseDefaultDevice();
        }

        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (observedProperties.Contains(args.PropertyName)) {
                // Queues the rerender on the component's dispatcher rather than calling it
                // directly from the event's thread.
                InvokeAsync(StateHasChanged);
            }
        }

        private void DeviceManager_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Only additions get new subscriptions. Removals and resets fall through to the
            // rerender below.
            if (args.Action == NotifyCollectionChangedAction.Add) {
                // The event comes from the device manager's thread; the layout renders only on
                // the dispatcher.
                InvokeAsync(Layout.TryUseDefaultDevice);
                // The cast throws InvalidCastException if an added item is not a Device.
                foreach (var device in args.NewItems.Cast<Device>()) {
                    device.PropertyChanged += Device_PropertyChanged;
                }
            }

            // Rerenders for every collection action, including removals.
            InvokeAsync(StateHasChanged);
        }

        private void DeviceNames_NamesChanged(object sender, EventArgs args)
        {
            InvokeAsync(StateHasChanged);
        }

        public void Dispose()
        {
            Program.DeviceNames.NamesChanged -= DeviceNames_NamesChanged;
            Program.DeviceManager.CollectionChanged -= DeviceManager_CollectionChanged;
            // Unsubscribes the devices in the manager at disposal time.
            foreach (var device in Program.DeviceManager) {
                device.PropertyChanged -= Device_PropertyChanged;
            }
        }
    }
}
