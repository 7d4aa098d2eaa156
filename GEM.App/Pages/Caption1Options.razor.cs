/*
 * Blazor page at "/{Id}/caption1" that shows and edits one device's caption settings, reading and
 * writing them straight through properties of the Device found by serial number Id.
 * DeviceHasChanged resolves that device on every parameter set, and also when the default device
 * changes if Id is blank. It moves the PropertyChanged subscription so device updates re-render
 * the page. The TSID text box keeps the raw typed text while it does not parse as hex. Three
 * load/save commands each run a device call with a one-second timeout, show the outcome for three
 * seconds, then return to Idle.
 */
using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.App.Pages
{
    [Route("/{Id}/caption1")]
    public partial class Caption1Options : ComponentBase, IDisposable
    {
        /// <summary>
        /// Cascaded layout; OnParametersSet writes Id, Title and MustBeInApp into it, so it must be
        /// supplied by the time parameters are set.
        /// </summary>
        [CascadingParameter]
        public MainLayout Layout { get; set; } = default!;

        /// <summary>
        /// Serial number passed to GetDeviceBySerialNumber; when blank, the page also re-resolves
        /// on DefaultDeviceChanged.
        /// </summary>
        [Parameter]
        public string Id { get; set; } = default!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = default!;

        /// <summary>
        /// Set by DeviceHasChanged; every property below dereferences it, so it must be assigned
        /// before any of them is read.
        /// </summary>
        private Device Device { get; set; } = default!;

        /// <summary>
        /// True when bit V is missing from the device's E1AvailableVChipFlags; the three properties
        /// below do the same for S, L and D.
        /// </summary>
        private bool VFlagUnavailable => !Device.E1AvailableVChipFlags.HasFlag(VChipFlag.V);

        private bool SFlagUnavailable => !Device.E1AvailableVChipFlags.HasFlag(VChipFlag.S);

        private bool LFlagUnavailable => !Device.E1AvailableVChipFlags.HasFlag(VChipFlag.L);

        private bool DFlagUnavailable => !Device.E1AvailableVChipFlags.HasFlag(VChipFlag.D);

        /// <summary>
        /// Each command moves Idle -&gt; Acting -&gt; Succeeded, Failed or TimedOut, then back to
        /// Idle after three seconds.
        /// </summary>
        private enum State
        {
            Idle,
            Acting,
            Succeeded,
            Failed,
            TimedOut
        }

        private State LoadFactory = State.Idle;

        private State LoadUser = State.Idle;

        private State SaveUser = State.Idle;

        /// <summary>
        /// True while any one of the three commands is still Acting.
        /// </summary>
        private bool Busy => (LoadFactory == State.Acting) || (LoadUser == State.Acting) || (SaveUser == State.Acting);

        private string AdvisoryString
        {
            get
            {
                // Any advisory outside the five named cases, such as an unknown byte cast in
                // SetVChipAdvisory, shows as "Error".
                return Device.E1VChipAdvisory switch
                {
                    VChipAdvisory.Disabled => "Disabled",
                    VChipAdvisory.Mpa => "M.P.A.",
                    VChipAdvisory.Ustv => "U.S. TV",
                    VChipAdvisory.CanadianEnglish => "Can English",
                    VChipAdvisory.CanadianFrench => "Can French",
                    _ => "Error"
                };
            }
        }

        private void SetVChipAdvisory(byte Advisory)
        {
            // The byte is cast without a range check, so any value reaches the device and
            // AdvisoryString decides how it displays.
            Device.E1VChipAdvisory = (VChipAdvisory)Advisory;
        }

        private string RatingString
        {
            get
            {
                // The same rating number means different things per advisory: rating 3 shows
                // "PG-13" under Mpa, "TV-G" under Ustv, "G" under CanadianEnglish and "13ans"
                // under CanadianFrench, while 7 shows "NR" under Mpa but "Error" under the other
                // three.
                return Device.E1VChipAdvisory switch
                {
                    VChipAdvisory.Disabled => "None",
                    VChipAdvisory.Mpa => (byte)Device.E1VChipRating switch
                    {
                        0 => "NA",
                        1 => "G",
                        2 => "PG",
                        3 => "PG-13",
                        4 => "R",
                        5 => "NC-17",
                        6 => "X",
                        7 => "NR",
                        _ => "Error"
                    },
                    VChipAdvisory.Ustv => (byte)Device.E1VChipRating switch
                    {
                        0 => "None",
                        1 => "TV-Y",
                        2 => "TV-Y7",
                        3 => "TV-G",
                        4 => "TV-PG",
                        5 => "TV-14",
                        6 => "TV-MA",
                        _ => "Error"
                    },
                    VChipAdvisory.CanadianEnglish => (byte)Device.E1VChipRating switch
                    {
                        0 => "E",
                        1 => "C",
                        2 => "C8p",
                        3 => "G",
                        4 => "PG",
                        5 => "14p",
                        6 => "18p",
                        _ => "Error"
                    },
                    VChipAdvisory.CanadianFrench => (byte)Device.E1VChipRating switch
                    {
                        0 => "E",
                        1 => "G",
                        2 => "8ans",
                        3 => "13ans",
                        4 => "16ans",
                        5 => "18ans",
                        _ => "Error"
                    },
                    _ => "Error"
                };
            }
        }

        private void SetVChipRating(int Rating)
        {
            Device.E1VChipRating = Rating;
        }

        /// <summary>
        /// Each flag property maps one bit of E1VChipFlag to a bool; the setter ORs the bit in or
        /// ANDs it out, so the other bits are untouched.
        /// </summary>
        private bool VFlag
        {
            get
            {
                return Device.E1VChipFlag.HasFlag(VChipFlag.V);
            }
            set
            {
                if (value)
                {
                    Device.E1VChipFlag |= VChipFlag.V;
                }
                else
                {
                    Device.E1VChipFlag &= ~VChipFlag.V;
                }
            }
        }

        private bool SFlag
        {
            get
            {
                return Device.E1VChipFlag.HasFlag(VChipFlag.S);
            }
            set
            {
                if (value)
                {
                    Device.E1VChipFlag |= VChipFlag.S;
                }
                else
                {
                    Device.E1VChipFlag &= ~VChipFlag.S;
                }
            }
        }

        private bool LFlag
        {
            get
            {
                return Device.E1VChipFlag.HasFlag(VChipFlag.L);
            }
            set
            {
                if (value)
                {
                    Device.E1VChipFlag |= VChipFlag.L;
                }
                else
                {
                    Device.E1VChipFlag &= ~VChipFlag.L;
                }
            }
        }

        private bool DFlag
        {
            get
            {
                return Device.E1VChipFlag.HasFlag(VChipFlag.D);
            }
            set
            {
                if (value)
                {
                    Device.E1VChipFlag |= VChipFlag.D;
                }
                else
                {
                    Device.E1VChipFlag &= ~VChipFlag.D;
                }
            }
        }

        /// <summary>
        /// Raw text last typed into the TSID box, shown only while TsidValid is false so the user
        /// can keep correcting it.
        /// </summary>
        private string _tsid = default!;

        private bool TsidValid { get; set; } = true;

        private string Tsid
        {
            get
            {
                // While valid, the device value is shown as four uppercase hex digits, e.g. 0x1A2
                // becomes "01A2".
                if (TsidValid)
                {
                    return $"{Device.E1Tsid:X4}";
                }
                else
                {
                    return _tsid;
                }
            }
            set
            {
                // Clearing the box reverts to the device value and marks the field valid again.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _tsid = $"{Device.E1Tsid:X4}";
                    TsidValid = true;
                    StateHasChanged();
                }
                else
                {
                    _tsid = value;
                    // Parses as unsigned 16-bit hex: "1A2" gives 418, while "10000" or "G1" fail.
                    var Valid = ushort.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var Result);
                    if (Valid)
                    {
                        // Only parseable text reaches the device; on failure the device keeps its
                        // previous value.
                        Device.E1Tsid = Result;
                    }
                    // Re-render only when validity flips, so the getter switches between device
                    // value and raw text.
                    if (Valid != TsidValid)
                    {
                        TsidValid = Valid;
                        StateHasChanged();
                    }
                }
            }
        }

        private bool TsidSwitch
        {
            get
            {
                return Device.E1TsidEnabled;
            }
            set
            {
                Device.E1TsidEnabled = value;
                // Turning the switch off drops any invalid text so the box shows the device value
                // again.
                if (value == false)
                {
                    TsidValid = true;
                }
            }
        }

        /// <summary>
        /// Returns an error message, or null when acceptable; blank passes because the Tsid setter
        /// treats blank as a revert.
        /// </summary>
        private string? ValidateTsid(string tsid)
        {
            if ((string.IsNullOrWhiteSpace(tsid) == false) &&
                (ushort.TryParse(tsid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _) == false))
            {
                return "Must be a hexadecimal number";
            }
            else
            {
                return null;
            }
        }

        private static string CdpInsertionLineName(VideoFormats VideoFormat, int line)
        {
            var ntsc = line + 12;
            var pal = line + 8;
            var hd = line + 9;
            return VideoFormat switch
            {
                VideoFormats.NTSC => $"NTSC line {ntsc}",
                VideoFormats.PAL => $"PAL line {pal}",
                >= VideoFormats._720p60 and <= VideoFormats._2160pSF30 => $"HD line {hd}",
                _ => $"VANC line {line + 1} (NTSC {ntsc}, PAL {pal}, HD {hd})"
            };
        }

        private void SetCDPline(int Line)
        {
            Device.E1CdpInsertionLine = Line;
        }

        private async Task LoadFactoryDefaults()
        {
            LoadFactory = State.Acting;
            // Renders the Acting state before the device call starts.
            await InvokeAsync(StateHasChanged);
            try
            {
                // Token cancels after 1000 ms; the resulting OperationCanceledException is
                // reported as TimedOut, and any other exception as Failed.
                using var cts = new CancellationTokenSource(1000);
                await Device.LoadFactoryDefaultsAsync(cts.Token, true);
                await Task.Delay(200);
                LoadFactory = State.Succeeded;
            }
            catch (OperationCanceledException)
            {
                LoadFactory = State.TimedOut;
            }
            catch (Exception)
            {
                LoadFactory = State.Failed;
            }
            await InvokeAsync(StateHasChanged);
            // The outcome stays on screen for three seconds before the state returns to Idle.
            await Task.Delay(3000);
            LoadFactory = State.Idle;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Same sequence and timings as LoadFactoryDefaults, but calls LoadUserDefaultsAsync and
        /// drives LoadUser.
        /// </summary>
        private async Task LoadUserDefaults()
        {
            LoadUser = State.Acting;
            await InvokeAsync(StateHasChanged);
            try
            {
                using var cts = new CancellationTokenSource(1000);
                await Device.LoadUserDefaultsAsync(cts.Token, true);
                await Task.Delay(200);
                LoadUser = State.Succeeded;
            }
            catch (OperationCanceledException)
            {
                LoadUser = State.TimedOut;
            }
            catch (Exception)
            {
                LoadUser = State.Failed;
            }
            await InvokeAsync(StateHasChanged);
            await Task.Delay(3000);
            LoadUser = State.Idle;
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Same sequence and timings as LoadFactoryDefaults, but calls SaveUserDefaultsAsync and
        /// drives SaveUser.
        /// </summary>
        private async Task SaveUserDefaults()
        {
            SaveUser = State.Acting;
            await InvokeAsync(StateHasChanged);
            try
            {
                using var cts = new CancellationTokenSource(1000);
                await Device.SaveUserDefaultsAsync(cts.Token, true);
                await Task.Delay(200);
                SaveUser = State.Succeeded;
            }
            catch (OperationCanceledException)
            {
                SaveUser = State.TimedOut;
            }
            catch (Exception)
            {
                SaveUser = State.Failed;
            }
            await InvokeAsync(StateHasChanged);
            await Task.Delay(3000);
            SaveUser = State.Idle;
            await InvokeAsync(StateHasChanged);
        }

        protected override void OnInitialized()
        {
            base.OnInitialized();
            // Subscribed once per component instance and removed in Dispose.
            Program.DeviceManager.DefaultDeviceChanged += DeviceManager_DefaultDeviceChanged;
        }

        protected override void OnParametersSet()
        {
            base.OnParametersSet();
            // Runs on every parameter change, so a new Id in the route re-resolves the device
            // below.
            Layout.Id = Id;
            Layout.Title = "3. Caption 1 Options";
            Layout.MustBeInApp = true;
            DeviceHasChanged();
        }

        private void Device_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // InvokeAsync marshals the re-render onto the renderer's context, since the device may
            // raise this event from another thread.
            InvokeAsync(StateHasChanged);
        }

        private void DeviceManager_DefaultDeviceChanged(object? sender, EventArgs e)
        {
            // Only a page with blank Id re-resolves here; a page tied to a serial number ignores
            // default-device changes.
            if (string.IsNullOrWhiteSpace(Id))
            {
                InvokeAsync(DeviceHasChanged);
            }
        }

        private void DeviceHasChanged()
        {
            var NewDevice = Program.DeviceManager.GetDeviceBySerialNumber(Id);
            // Reference comparison skips work when the same device comes back; the old handler is
            // removed first so no device keeps a handler from this page after it is replaced.
            if (Device != NewDevice)
            {
                if (Device != null)
                {
                    Device.PropertyChanged -= Device_PropertyChanged;
                }
                Device = NewDevice;
                Device.PropertyChanged += Device_PropertyChanged;
                InvokeAsync(StateHasChanged);
            }
        }

        public void Dispose()
        {
            // Unsubscribes from both sources so neither the device manager nor the device keeps
            // calling into a disposed component.
            Program.DeviceManager.DefaultDeviceChanged -= DeviceManager_DefaultDeviceChanged;
            if (Device != null)
            {
                Device.PropertyChanged -= Device_PropertyChanged;
                Device = default!;
            }
        }
    }
}
