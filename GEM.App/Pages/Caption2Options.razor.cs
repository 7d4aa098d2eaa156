/*
 * A Blazor page that edits a device's caption 2 settings: V-chip advisory, rating and flags, the
 * TSID, and the CDP insertion line. It can also load factory or user defaults and save user
 * defaults. Each parameter set looks up the device by Id through Program.DeviceManager and
 * subscribes to its PropertyChanged, so device-side changes re-render the page. Setters write
 * straight into the device's E2 properties. Each of the three default actions moves its own State
 * field from Acting to a result and, three seconds later, back to Idle. Dispose removes both event
 * subscriptions.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using GEM.Core;
using Microsoft.AspNetCore.Components;

namespace GEM.App.Pages
{
    [Route("/{Id}/caption2")]
    public partial class Caption2Options : ComponentBase, IDisposable
    {
        [CascadingParameter]
        public Shared.MainLayout Layout { get; set; } = null!;

        [Parameter]
        public string Id { get; set; } = null!;

        [Inject]
        private NavigationManager NavigationManager { get; set; } = null!;

        private Device Device { get; set; } = null!;

        /// <summary>
        /// Lifecycle of one default action: Idle, then Acting while awaiting the device, then
        /// Succeeded, Failed or TimedOut, then Idle again.
        /// </summary>
        private enum State
        {
            Idle,
            Acting,
            Succeeded,
            Failed,
            TimedOut,
        }

        private State LoadFactory = State.Idle;
        private State LoadUser = State.Idle;
        private State SaveUser = State.Idle;



        /// <summary>
        /// True when the device's mask of available flags lacks this bit, so that flag can't be
        /// offered.
        /// </summary>
        private bool VFlagUnavailable => !Device.E2AvailableVChipFlags.HasFlag(VChipFlag.V);
        private bool SFlagUnavailable => !Device.E2AvailableVChipFlags.HasFlag(VChipFlag.S);
        private bool LFlagUnavailable => !Device.E2AvailableVChipFlags.HasFlag(VChipFlag.L);
        private bool DFlagUnavailable => !Device.E2AvailableVChipFlags.HasFlag(VChipFlag.D);

        /// <summary>
        /// True while any of the three default actions is in flight.
        /// </summary>
        private bool Busy => LoadFactory == State.Acting || LoadUser == State.Acting || SaveUser == State.Acting;


        /// <summary>
        /// Any advisory value outside the five named ones shows as "Error".
        /// </summary>
        private string AdvisoryString => Device.E2VChipAdvisory switch
        {
            VChipAdvisory.Disabled => "Disabled",
            VChipAdvisory.Mpa => "M.P.A.",
            VChipAdvisory.Ustv => "U.S. TV",
            VChipAdvisory.CanadianEnglish => "Can English",
            VChipAdvisory.CanadianFrench => "Can French",
            _ => "Error",
        };

        /// <summary>
        /// The byte is cast without a range check, so an unlisted value is stored and then shows as
        /// "Error".
        /// </summary>
        private void SetVChipAdvisory(byte Advisory)
        {
            Device.E2VChipAdvisory = (VChipAdvisory)Advisory;
        }

        /// <summary>
        /// The same rating number means a different rating under each advisory system. For example,
        /// 3 reads PG-13 under Mpa, TV-G under Ustv, G under Canadian English and 13ans under
        /// Canadian French. A number outside a system's table shows "Error".
        /// </summary>
        private string RatingString => Device.E2VChipAdvisory switch
        {
            VChipAdvisory.Disabled => "None",
            VChipAdvisory.Mpa => (byte)Device.E2VChipRating switch
            {
                0 => "NA",
                1 => "G",
                2 => "PG",
                3 => "PG-13",
                4 => "R",
                5 => "NC-17",
                6 => "X",
                7 => "NR",
                _ => "Error",
            },
            VChipAdvisory.Ustv => (byte)Device.E2VChipRating switch
            {
                0 => "None",
                1 => "TV-Y",
                2 => "TV-Y7",
                3 => "TV-G",
                4 => "TV-PG",
                5 => "TV-14",
                6 => "TV-MA",
                _ => "Error",
            },
            VChipAdvisory.CanadianEnglish => (byte)Device.E2VChipRating switch
            {
                0 => "E",
                1 => "C",
                2 => "C8p",
                3 => "G",
                4 => "PG",
                5 => "14p",
                6 => "18p",
                _ => "Error",
            },
            VChipAdvisory.CanadianFrench => (byte)Device.E2VChipRating switch
            {
                0 => "E",
                1 => "G",
                2 => "8ans",
                3 => "13ans",
                4 => "16ans",
                5 => "18ans",
                _ => "Error",
            },
            _ => "Error",
        };

        /// <summary>
        /// Stored as given; RatingString decides how it reads under the current advisory.
        /// </summary>
        private void SetVChipRating(int Rating)
        {
            Device.E2VChipRating = Rating;
        }

        /// <summary>
        /// Setting true ORs in the V bit and false masks it out, so the other flag bits are kept.
        /// SFlag, LFlag and DFlag follow the same pattern.
        /// </summary>
        private bool VFlag
        {
            get => Device.E2VChipFlag.HasFlag(VChipFlag.V);
            set
            {
                if (value)
                {
                    Device.E2VChipFlag |= VChipFlag.V;
                }
                else
                {
                    Device.E2VChipFlag &= ~VChipFlag.V;
                }
            }
        }

        private bool SFlag
        {
            get => Device.E2VChipFlag.HasFlag(VChipFlag.S);
            set
            {
                if (value)
                {
                    Device.E2VChipFlag |= VChipFlag.S;
                }
                else
                {
                    Device.E2VChipFlag &= ~VChipFlag.S;
                }
            }
        }

        private bool LFlag
        {
            get => Device.E2VChipFlag.HasFlag(VChipFlag.L);
            set
            {
                if (value)
                {
                    Device.E2VChipFlag |= VChipFlag.L;
                }
                else
                {
                    Device.E2VChipFlag &= ~VChipFlag.L;
                }
            }
        }

        private bool DFlag
        {
            get => Device.E2VChipFlag.HasFlag(VChipFlag.D);
            set
            {
                if (value)
                {
                    Device.E2VChipFlag |= VChipFlag.D;
                }
                else
                {
                    Device.E2VChipFlag &= ~VChipFlag.D;
                }
            }
        }



        /// <summary>
        /// While valid, this shows the device's TSID as at least four uppercase hex digits, e.g. 26
        /// becomes "001A". While invalid, it echoes the user's raw text so the bad entry stays
        /// visible.
        /// </summary>
        private string Tsid
        {
            get
            {
                return TsidValid ? $"{Device.E2Tsid:X4}" : _tsid;
            }
            set
            {
                // Blank input discards the edit, reverts to the device's value and clears any
                // error.
                if (string.IsNullOrWhiteSpace(value))
                {
                    _tsid = $"{Device.E2Tsid:X4}";

                    TsidValid = true;

                    this.StateHasChanged();
                }
                else
                {
                    _tsid = value;

                    bool valid;
                    // Parsed as hex with the invariant culture. "FFFF" gives 65535 and is written
                    // to the device, while "12G" or "10000" (past ushort range) fail and leave the
                    // device unchanged.
                    valid = ushort.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ushort t);

                    if (valid)
                        Device.E2Tsid = t;

                    // Re-render only when validity flips, not on every keystroke.
                    if (valid != TsidValid)
                    {
                        TsidValid = valid;

                        this.StateHasChanged();
                    }
                }
            }
        }
        /// <summary>
        /// Turning the switch off marks the TSID valid, so the getter shows the device value
        /// instead of stale invalid text.
        /// </summary>
        private bool TsidSwitch
        {
            get
            {
                return Device.E2TsidEnabled;
            }
            set
            {
                Device.E2TsidEnabled = value;
                if (!value)
                {
                    TsidValid = true;
                }
            }
        }
        private bool TsidValid { get; set; } = true;
        private string _tsid;
        /// <summary>
        /// Returns null when acceptable, otherwise the error message. Blank counts as acceptable
        /// because the setter treats it as a reset.
        /// </summary>
        private string ValidateTsid(string tsid)
        {
            return (string.IsNullOrWhiteSpace(tsid) || ushort.TryParse(tsid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) ? null : "Must be a hexadecimal number";
        }

        /// <summary>
        /// Converts a zero-based line index into each format's line number by offsets of 12 for
        /// NTSC, 8 for PAL and 9 for HD. For example, index 0 gives NTSC 12, PAL 8, HD 9. The HD
        /// case relies on the VideoFormats enum order between _720p60 and _2160pSF30. Any other
        /// format lists all three along with the VANC line.
        /// </summary>
        private static string CdpInsertionLineName(VideoFormats VideoFormat, int line)
        {
            int ntsc = line + 12, pal = line + 8, hd = line + 9;
            return VideoFormat switch
            {
                VideoFormats.NTSC => $"NTSC line {ntsc}",
                VideoFormats.PAL => $"PAL line {pal}",
                >= VideoFormats._720p60 and <= VideoFormats._2160pSF30 => $"HD line {hd}",
                _ => $"VANC line {line + 1} (NTSC {ntsc}, PAL {pal}, HD {hd})",
            };
        }
        private void SetCDPline(int Line)
        {
            Device.E2CdpInsertionLine = Line;
        }



        /// <summary>
        /// Shows Acting, asks the device to load factory defaults within a 1000 ms timeout, shows
        /// the outcome for 3 s, then returns to Idle. Each state change is pushed through
        /// InvokeAsync so it renders on the component's dispatcher.
        /// </summary>
        private async Task LoadFactoryDefaults()
        {
            LoadFactory = State.Acting;
            await InvokeAsync(StateHasChanged);

            try
            {
                using CancellationTokenSource cts = new(1000);

                // If the 1000 ms token fires, the call ends in OperationCanceledException, which
                // is reported as TimedOut.
                await Device.LoadFactoryDefaultsAsync(cts.Token, false);
                await Task.Delay(200);
                LoadFactory = State.Succeeded;
            }
            catch (OperationCanceledException)
            {
                // This catch must stay ahead of the general Exception catch, since
                // OperationCanceledException derives from Exception and would otherwise be
                // reported as Failed.
                LoadFactory = State.TimedOut;
            }
            catch (Exception)
            {
                LoadFactory = State.Failed;
            }

            await InvokeAsync(StateHasChanged);
            await Task.Delay(3000);

            LoadFactory = State.Idle;
            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Same sequence and timings as LoadFactoryDefaults, driving the LoadUser state.
        /// </summary>
        private async Task LoadUserDefaults()
        {
            LoadUser = State.Acting;
            await InvokeAsync(StateHasChanged);

            try
            {
                using CancellationTokenSource cts = new(1000);

                await Device.LoadUserDefaultsAsync(cts.Token, false);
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
        /// Same sequence and timings as LoadFactoryDefaults, driving the SaveUser state.
        /// </summary>
        private async Task SaveUserDefaults()
        {
            SaveUser = State.Acting;
            await InvokeAsync(StateHasChanged);

            try
            {
                using CancellationTokenSource cts = new(1000);

                await Device.SaveUserDefaultsAsync(cts.Token, false);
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



        /// <summary>
        /// Subscribes once per component instance; Dispose removes the handler.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();

            Program.DeviceManager.DefaultDeviceChanged += this.DeviceManager_DefaultDeviceChanged;
        }

        /// <summary>
        /// Runs on every parameter change, so navigating to another Id updates the layout and
        /// switches to that device.
        /// </summary>
        protected override void OnParametersSet()
        {
            base.OnParametersSet();

            this.Layout.Id = this.Id;
            this.Layout.Title = "4. Caption 2 Options";
            this.Layout.MustBeInApp = true;
            this.DeviceHasChanged();
        }

        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Only a page opened without an Id reacts to a change of the default device.
        /// </summary>
        private void DeviceManager_DefaultDeviceChanged(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(this.Id))
            {
                InvokeAsync(this.DeviceHasChanged);
            }
        }

        /// <summary>
        /// Subscriptions move only when the resolved instance actually differs, so the handler is
        /// never attached twice to the same device.
        /// </summary>
        private void DeviceHasChanged()
        {
            Device newDevice = Program.DeviceManager.GetDeviceBySerialNumber(this.Id);

            if (!ReferenceEquals(this.Device, newDevice))
            {
                if (!(this.Device is null))
                {
                    this.Device.PropertyChanged -= this.Device_PropertyChanged;
                }

                this.Device = newDevice;
                this.Device.PropertyChanged += this.Device_PropertyChanged;
                InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Detaches from the manager and the device so neither keeps this component alive or calls
        /// into it after removal.
        /// </summary>
        public void Dispose()
        {
            Program.DeviceManager.DefaultDeviceChanged -= this.DeviceManager_DefaultDeviceChanged;
            if (this.Device != null)
            {
                this.Device.PropertyChanged -= this.Device_PropertyChanged;
                this.Device = null;
            }
        }
    }
}
