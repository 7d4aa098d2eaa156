using GEM.Core;
using Xunit;

namespace GEM.Tests
{
  /// <summary>
  /// Device, on the management port of a simulated unit that the device manager hands it.
  /// </summary>
  public class DeviceTests
  {
    [Fact]
    public async Task ConnectingReachesAppAndReadsTheVersions()
    {
      using var bench = await Bench.ConnectAsync();

      await Bench.Until(() => bench.Device.FpgaVersion != null);
      Assert.Equal(DeviceMode.App, bench.Device.Mode);
      Assert.Equal("2.4.1", bench.Device.AppVersion);
      Assert.Equal("1.3.0", bench.Device.BootloaderVersion);
      Assert.Equal("5.2", bench.Device.FpgaVersion);
    }

    [Fact]
    public async Task Encoder1SettingReachesTheUnitAndComesBack()
    {
      using var bench = await Bench.ConnectAsync();
      var notified = new TaskCompletionSource();
      bench.Device.DefaultsChanged += (sender, args) =>
      {
        if (bench.Unit.Defaults[8] == (byte)IncomingCaption.Yield)
        {
          notified.TrySetResult();
        }
      };

      bench.Device.E1InCaption = IncomingCaption.Yield;

      await notified.Task.WaitAsync(TimeSpan.FromSeconds(5));
      Assert.Equal(IncomingCaption.Yield, bench.Device.E1InCaption);
    }

    [Fact]
    public async Task Encoder2SettingShowsOnlyOnceTheUnitNotifiesIt()
    {
      using var bench = await Bench.ConnectAsync();

      bench.Device.E2S1Channel = TranscoderChannel.CC2;

      await Bench.Until(() => bench.Device.E2S1Channel == TranscoderChannel.CC2);
      Assert.Equal((byte)TranscoderChannel.CC2, bench.Unit.Defaults[68]);
    }

    [Theory]
    [InlineData(true, 8)]
    [InlineData(false, 72)]
    public async Task UserAndFactoryDefaultsAreSavedAndLoadedForOneEncoder(bool enc1, int offset)
    {
      using var bench = await Bench.ConnectAsync();
      var device = bench.Device;
      void SetInCaption(IncomingCaption value)
      {
        if (enc1) device.E1InCaption = value; else device.E2InCaption = value;
      }
      IncomingCaption InCaption() => enc1 ? device.E1InCaption : device.E2InCaption;
      using var cts = new CancellationTokenSource(5000);

      // The load and save commands finish on the next Defaults notify, so each write first waits
      // for the notify that answers it.
      async Task Write(IncomingCaption value)
      {
        SetInCaption(value);
        await Bench.Until(() => InCaption() == value && bench.Unit.Defaults[offset] == (byte)value);
        await Task.Delay(200);
      }

      await Write(IncomingCaption.Strip);
      await device.SaveUserDefaultsAsync(cts.Token, enc1);
      await Write(IncomingCaption.Yield);

      await device.LoadUserDefaultsAsync(cts.Token, enc1);
      Assert.Equal(IncomingCaption.Strip, InCaption());

      await device.LoadFactoryDefaultsAsync(cts.Token, enc1);
      Assert.Equal(IncomingCaption.Pass, InCaption());
      // The other encoder keeps its settings.
      Assert.Equal(EncoderUART.USB2, enc1 ? device.E2Port2 : device.E1Port2);
    }

    [Fact]
    public async Task FieldPortAndModeAreWrittenTogether()
    {
      using var bench = await Bench.ConnectAsync();
      var device = bench.Device;
      async Task Settle(int offset, EncoderPort port, EncoderMode mode) =>
        await Bench.Until(() => bench.Unit.Defaults[offset] == (byte)port && bench.Unit.Defaults[offset + 1] == (byte)mode);

      // A mode that sends picks a free connection: the first, or the second when field 2 has it.
      device.E1F2Port = EncoderPort.Port1;
      await Settle(2, EncoderPort.Port1, EncoderMode.Ready);
      device.E1F1Mode = EncoderMode.Insert;
      await Settle(0, EncoderPort.Port2, EncoderMode.Insert);
      await Bench.Until(() => device.CurrentE1F1Mode == CurrentFieldMode.Insert);

      // Without a connection the mode falls back to passthrough, as the unit then reports.
      device.E1F1Port = EncoderPort.None;
      await Settle(0, EncoderPort.None, EncoderMode.Passthrough);
      await Bench.Until(() => device.CurrentE1F1Mode == CurrentFieldMode.None);

      // Encoder 2 follows the same rule through the unit.
      device.E2F1Mode = EncoderMode.Ready;
      await Settle(64, EncoderPort.Port1, EncoderMode.Ready);

      // The GPI switch set again to the connection it has leaves field 2 alone.
      device.E1GPIPort = EncoderPort.Port2;
      await Settle(41, EncoderPort.Port2, EncoderMode.Ready);
      device.E1GPIPort = EncoderPort.Port2;
      Assert.Equal((EncoderPort.Port1, EncoderMode.Ready), (device.E1F2Port, device.E1F2Mode));
      await Settle(41, EncoderPort.Port2, EncoderMode.Ready);
    }

    [Fact]
    public async Task VChipFlagsFollowTheAdvisoryAndRating()
    {
      using var bench = await Bench.ConnectAsync();
      var device = bench.Device;
      // Each write waits for the unit, so that no late notify of an earlier one undoes it.
      async Task Write(Action write, VChipAdvisory advisory, int rating, VChipFlag flags)
      {
        write();
        Assert.Equal((advisory, rating, flags), (device.E1VChipAdvisory, device.E1VChipRating, device.E1VChipFlag));
        await Bench.Until(() => bench.Unit.Defaults.Skip(12).Take(3).SequenceEqual(new[] { (byte)advisory, (byte)rating, (byte)flags }));
      }

      await Write(() => device.E1VChipAdvisory = VChipAdvisory.Ustv, VChipAdvisory.Ustv, 0, 0);
      await Write(() => device.E1VChipRating = 4, VChipAdvisory.Ustv, 4, 0);
      await Write(() => device.E1VChipFlag = VChipFlag.V | VChipFlag.S | VChipFlag.D, VChipAdvisory.Ustv, 4, VChipFlag.V | VChipFlag.S | VChipFlag.D);
      Assert.Equal("TV-PG", device.E1VChipRatingNames[device.E1VChipRating]);

      // TV-Y7 allows violence only; the other flags go.
      await Write(() => device.E1VChipRating = 2, VChipAdvisory.Ustv, 2, VChipFlag.V);

      // Another advisory starts again at rating 0, which allows no flags.
      await Write(() => device.E1VChipAdvisory = VChipAdvisory.Mpa, VChipAdvisory.Mpa, 0, 0);
    }

    [Fact]
    public async Task TimerAndTsidAreStoredAsTheUnitKeepsThem()
    {
      using var bench = await Bench.ConnectAsync();

      bench.Device.E1ActTimer = 16;
      bench.Device.E1Tsid = 0x1234;

      await Bench.Until(() => bench.Unit.Defaults[9] == 15 && bench.Unit.Defaults[16] == 0x34 && bench.Unit.Defaults[17] == 0x12);
    }

    [Fact]
    public async Task CaptionTestSwitchSetsAndClearsTheUnitsTestBit()
    {
      using var bench = await Bench.ConnectAsync();
      using var cts = new CancellationTokenSource(5000);

      await bench.Device.SetCaption1TestEnabledAsync(true, cts.Token);
      await Bench.Until(() => bench.Device.E1Test);
      Assert.Equal(1 << 3, bench.Unit.Annunciators[2] & (1 << 3));
      Assert.Equal(CurrentFieldMode.Test, bench.Device.CurrentE1F1Mode);
      Assert.False(bench.Device.E2Test);

      await bench.Device.SetCaption2TestEnabledAsync(true, cts.Token);
      await bench.Device.SetCaption1TestEnabledAsync(false, cts.Token);
      await Bench.Until(() => !bench.Device.E1Test && bench.Device.E2Test);
      Assert.Equal(0, bench.Unit.Annunciators[2] & (1 << 3));
    }

    [Fact]
    public async Task NetworkPortsNeverCollide()
    {
      using var bench = await Bench.ConnectAsync();
      var device = bench.Device;

      // Each write waits for the unit, so that no late notify of an earlier one undoes it.
      async Task Write(Action write, int netP1, int netP2)
      {
        write();
        Assert.Equal((netP1, netP2), (device.NetP1, device.NetP2));
        await Bench.Until(() => BitConverter.ToUInt16(bench.Unit.Networking, 15) == netP1 && BitConverter.ToUInt16(bench.Unit.Networking, 17) == netP2);
      }

      await Write(() => device.NetP2 = 6000, 5000, 6000);
      await Write(() => device.NetP1 = 6000, 6000, 6001);
      await Write(() => device.NetP1 = 0xFFFF, 0xFFFF, 6001);
      await Write(() => device.NetP2 = 0xFFFF, 0, 0xFFFF);
    }

    [Fact]
    public async Task UnknownNotifyAndTooShortPacketsAreIgnored()
    {
      using var bench = await Bench.ConnectAsync();
      var device = bench.Device;
      var before = device.E1Port2;

      bench.Unit.Send(new byte[] { (byte)PacketType.Notify, 0x99, 0x00, 5, 5 });
      bench.Unit.Send(new byte[] { (byte)PacketType.Notify, 0x00 });
      bench.Unit.Send(new byte[] { (byte)PacketType.Notify, (byte)DataId.Annunciators, 0, 0xFF });

      // The link still works, and nothing changed.
      device.E1S1Language = TranscoderLanguage.French;
      await Bench.Until(() => bench.Unit.Defaults[5] == (byte)TranscoderLanguage.French);
      Assert.Equal(before, device.E1Port2);
      Assert.True(device.USB1);
      Assert.Equal(DeviceMode.App, device.Mode);
    }
  }
}
