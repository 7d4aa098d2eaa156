/*
 * Renders an audio settings page for one device, with two dropdowns and a volume slider bound
 * directly to properties of the Device resolved from the route Id. OnParametersSet resolves the
 * device through Program.DeviceManager and subscribes to its PropertyChanged, so each property
 * change re-renders the page. The manager's DefaultDeviceChanged event triggers re-resolution only
 * when Id is blank, and Dispose removes both subscriptions. A reset action moves the Reset field
 * through Acting, then a result state shown for three seconds, then back to Idle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace GEM.App.Pages
{
    [Route("/{Id}/audio")]
    public class AudioSettings : ComponentBase, IDisposable
    {
        #region State

        [Inject]
        NavigationManager NavigationManager { get; set; }

        [CascadingParameter]
        public MainLayout Layout { get; set; }

        [Parameter]
        public string Id { get; set; }

        Device Device { get; set; }

        /// <summary>
        /// Progress of the reset action; DisconnectPlayer is the only code that writes it.
        /// </summary>
        State Reset;

        bool Busy => Reset == State.Acting;

        enum State
        {
            Idle,
            Acting,
            Succeeded,
            Failed,
            TimedOut
        }

        #endregion

        #region Rendering

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers in the grid fragment must stay distinct: the header item takes 3 to
            // 6, and each BuildItem call reserves four numbers from its argument, so 7 covers 7 to
            // 10, 11 covers 11 to 14 and 15 covers 15 to 18.
            builder.OpenComponent<MudGrid>(0);
            builder.AddAttribute(1, "Class", "audio");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(3);
                grid.AddAttribute(4, "class", "info-gpi");
                grid.AddAttribute(5, "ChildContent", (RenderFragment)(item => item.AddContent(6, "Encoder 1")));
                grid.CloseComponent();

                BuildItem(grid, 7, item =>
                {
                    item.AddMarkupContent(0, "<div class=\"prop-title-d\">1. Channel</div>");
                    // A selection writes straight into the device property, and BuildSelect takes
                    // numbers 1 to 6 here, after the title's 0.
                    BuildSelect(item, 1, this.Device.EmbeddedAudioChannel, value => this.Device.EmbeddedAudioChannel = value,
                        (EmbeddedAudioChannel.Channels1And2, "1 and 2"),
                        (EmbeddedAudioChannel.Channels3And4, "3 and 4"),
                        (EmbeddedAudioChannel.Channels5And6, "5 and 6"),
                        (EmbeddedAudioChannel.Channels7And8, "7 and 8"),
                        (EmbeddedAudioChannel.Channels9And10, "9 and 10"),
                        (EmbeddedAudioChannel.Channels11And12, "11 and 12"),
                        (EmbeddedAudioChannel.Channels13And14, "13 and 14"),
                        (EmbeddedAudioChannel.Channels15And16, "15 and 16"));
                });

                BuildItem(grid, 11, item =>
                {
                    item.AddMarkupContent(0, "<div class=\"prop-title-d\">2. Multiplexing</div>");
                    BuildSelect(item, 1, this.Device.AudioMultiplexing, value => this.Device.AudioMultiplexing = value,
                        (AudioMultiplexing.LeftAndRight, "Left and right"),
                        (AudioMultiplexing.LeftOnly, "Left only"),
                        (AudioMultiplexing.RightOnly, "Right only"));
                });

                BuildItem(grid, 15, item =>
                {
                    item.AddMarkupContent(0, "<div class=\"prop-title-s\">3. Volume</div>");
                    item.OpenElement(1, "div");
                    item.AddAttribute(2, "class", "d-inline-flex");
                    item.AddAttribute(3, "Style", "width:12em");

                    // Volume is an integer from 0 to 7 in steps of 1, and the label beside it
                    // shows the current value.
                    item.OpenComponent<MudSlider<int>>(4);
                    item.AddAttribute(5, "Color", Color.Info);
                    item.AddAttribute(6, "Min", 0);
                    item.AddAttribute(7, "Max", 7);
                    item.AddAttribute(8, "Step", 1);
                    item.AddAttribute(9, "Value", this.Device.AudioVolume);
                    item.AddAttribute(10, "ValueChanged", EventCallback.Factory.Create<int>(this, value => this.Device.AudioVolume = value));
                    item.CloseComponent();

                    item.OpenElement(11, "div");
                    item.AddAttribute(12, "class", "volume-label ml-4");
                    item.AddAttribute(13, "style", "width:1rem;text-align:right");
                    item.AddContent(14, this.Device.AudioVolume);
                    item.CloseElement();

                    item.CloseElement();
                });
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Wraps content in a full-width (xs 12) MudItem and uses sequence through sequence + 3,
        /// which is why callers space their sequence arguments by four.
        /// </summary>
        static void BuildItem(RenderTreeBuilder builder, int sequence, RenderFragment content)
        {
            builder.OpenComponent<MudItem>(sequence);
            builder.AddAttribute(sequence + 1, "Class", "d-inline-flex flex-wrap");
            builder.AddAttribute(sequence + 2, "xs", 12);
            builder.AddAttribute(sequence + 3, "ChildContent", content);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds an outlined select whose ValueChanged callback runs setValue, using sequence
        /// through sequence + 5; options render in the order given, each with numbers 0 to 2 inside
        /// their own fragment.
        /// </summary>
        void BuildSelect<T>(RenderTreeBuilder builder, int sequence, T value, Action<T> setValue, params (T Value, string Text)[] options)
        {
            builder.OpenComponent<MudSelect<T>>(sequence);
            builder.AddAttribute(sequence + 1, "Variant", Variant.Outlined);
            builder.AddAttribute(sequence + 2, "Style", "width:12em");
            builder.AddAttribute(sequence + 3, "Value", value);
            builder.AddAttribute(sequence + 4, "ValueChanged", EventCallback.Factory.Create<T>(this, setValue));
            builder.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var option in options)
                {
                    items.OpenComponent<MudSelectItem<T>>(0);
                    items.AddAttribute(1, "Value", option.Value);
                    items.AddAttribute(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, option.Text)));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        #endregion

        #region Lifecycle

        protected override void OnInitialized()
        {
            base.OnInitialized();

            Program.DeviceManager.DefaultDeviceChanged += this.DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            // This runs on every parameter change, so navigating to another Id updates the layout
            // and re-resolves the device.
            this.Layout.Id = this.Id;
            this.Layout.Title = "A. Audio Options";
            this.Layout.MustBeInApp = true;

            this.DeviceHasChanged();
        }

        void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The device may raise this event outside the renderer's context, so the re-render
            // goes through InvokeAsync; the returned task is discarded.
            _ = InvokeAsync(this.StateHasChanged);
        }

        void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            // Only a page without a serial number re-resolves on this event; a page bound to a
            // specific Id keeps its device.
            if (String.IsNullOrWhiteSpace(this.Id))
            {
                _ = InvokeAsync(this.DeviceHasChanged);
            }
        }

        void DeviceHasChanged()
        {
            var device = Program.DeviceManager.GetDeviceBySerialNumber(this.Id);

            // When the same device comes back, the subscription is left as it is; otherwise the
            // old handler is removed first so the previous device no longer triggers renders here.
            if (!Object.ReferenceEquals(this.Device, device))
            {
                if (this.Device != null)
                {
                    this.Device.PropertyChanged -= this.Device_PropertyChanged;
                }

                this.Device = device;
                this.Device.PropertyChanged += this.Device_PropertyChanged;

                _ = InvokeAsync(this.StateHasChanged);
            }
        }

        public void Dispose()
        {
            // Both events hold a reference to this component, so removing the handlers stops a
            // disposed page from receiving callbacks.
            Program.DeviceManager.DefaultDeviceChanged -= this.DeviceManager_DefaultDeviceChanged;

            if (this.Device != null)
            {
                this.Device.PropertyChanged -= this.Device_PropertyChanged;
                this.Device = null;
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Sets Acting and renders before the call so the page can show progress; the device reset
        /// gets ten seconds through the token.
        /// </summary>
        async Task DisconnectPlayer()
        {
            this.Reset = State.Acting;
            await InvokeAsync(this.StateHasChanged);

            try
            {
                using (var source = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    await this.Device.ApplyResetAsync(source.Token);
                    await Task.Delay(200);

                    this.Reset = State.Succeeded;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the ten-second token is reported as TimedOut; any other
                // exception becomes Failed.
                this.Reset = State.TimedOut;
            }
            catch (Exception)
            {
                this.Reset = State.Failed;
            }

            // The outcome stays visible for three seconds, then the state returns to Idle and the
            // page renders again.
            await InvokeAsync(this.StateHasChanged);
            await Task.Delay(3000);
            this.Reset = State.Idle;
            await InvokeAsync(this.StateHasChanged);
        }

        #endregion
    }
}
