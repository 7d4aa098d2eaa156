/*
 * Shows the manual PDF inside a MudLayout and keeps hold of the device matched to the route Id, so
 * that the page re-renders when that device's properties change. Each parameter set updates the
 * shared layout's Id and title, then looks the device up again. A default-device change triggers a
 * new lookup only when Id is not a valid serial number. Dispose removes both event subscriptions.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace GEM.App.Pages
{
    [Route("/{Id}/manual")]
    public class Manual : ComponentBase, IDisposable
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudLayout>(0);
            // The layout's body is supplied as a RenderFragment through its ChildContent
            // parameter.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(2, "<embed src=\"file/Manual.pdf\" style=\"width:1200px; height:850px\">");
            }));
            builder.CloseComponent();
        }

        [CascadingParameter]
        public Shared.MainLayout Layout { get; set; }

        [Parameter]
        public string Id { get; set; }

        Core.Device Device { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();

            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            Layout.Id = Id;
            Layout.Title = "Manual";

            Layout.MustBeInApp = false;

            DeviceHasChanged();
        }

        void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            if (!Core.DeviceManager.IsValidSerialNumber(Id))
            {
                // The event may be raised outside the component's dispatcher, so the lookup runs
                // through InvokeAsync.
                InvokeAsync(DeviceHasChanged);
            }
        }

        void DeviceHasChanged()
        {
            var device = Program.DeviceManager.GetDeviceBySerialNumber(Id);

            // Swapping only on a real change keeps one PropertyChanged subscription: the old
            // device is unhooked before the new one is hooked, so repeated parameter sets never
            // stack handlers.
            if (Device != device)
            {
                if (Device != null)
                {
                    Device.PropertyChanged -= Device_PropertyChanged;
                }

                Device = device;

                if (Device != null)
                {
                    Device.PropertyChanged += Device_PropertyChanged;
                }

                InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            // Without these removals, the static DeviceManager and the device would keep calling
            // into the disposed component.
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;

            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;

                Device = null;
            }
        }
    }
}
