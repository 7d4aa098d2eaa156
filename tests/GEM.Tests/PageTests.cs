/*
 * Each test renders one page of the app inside MainLayout with bUnit, changes a MudBlazor control
 * by invoking its ValueChanged callback on the renderer, and then polls the simulated unit's
 * Defaults or Networking bytes until the setting arrives. InitializeAsync connects a unit of its
 * own through Program.DeviceManager, the manager the pages read, before any test runs.
 * DisposeAsync disposes the renderer and only then detaches the unit. Every page but Index gets
 * the unit's serial as its Id parameter.
 */
using Bunit;
using GEM.App;
using GEM.App.Pages;
using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Xunit;

namespace GEM.Tests
{
  /// <summary>
  /// The pages, rendered in the main layout as the router shows them, on a simulated unit that
  /// the program's device manager finds.
  /// </summary>
  public sealed class PageTests : IAsyncLifetime
  {
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test has a fresh context.
    /// </summary>
    private readonly BunitContext context = new BunitContext();
    private Bench bench;

    public PageTests()
    {
      // This default is static, so it sets the wait of every later WaitForAssertion that passes no
      // timeout.
      BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(5);
      context.JSInterop.Mode = JSRuntimeMode.Loose;
      context.Services.AddMudServices();
      // A fresh web application builder supplies the IWebHostEnvironment for components that ask
      // for one.
      context.Services.AddSingleton<IWebHostEnvironment>(WebApplication.CreateBuilder().Environment);
    }

    /// <summary>
    /// The wait ends with the device in App mode and its networking and defaults read.
    /// </summary>
    public async Task InitializeAsync() => bench = await Bench.ConnectAsync(Program.DeviceManager);

    public async Task DisposeAsync()
    {
      await context.DisposeAsync();
      bench.Dispose();
    }

    private Device Device => bench.Device;

    private IRenderedComponent<MainLayout> RenderPage<TPage>() where TPage : IComponent =>
      context.Render<MainLayout>(parameters => parameters.Add(layout => layout.Body, body =>
      {
        body.OpenComponent<TPage>(0);
        // Index takes no Id; the other pages get the serial as a string.
        if (typeof(TPage) != typeof(GEM.App.Pages.Index))
        {
          body.AddAttribute(1, "Id", bench.SerialNumber);
        }
        body.CloseComponent();
      }));

    /// <summary>
    /// Picks a value in the page's drop-down of that type (and label), as a click on an item does.
    /// </summary>
    private static Task Choose<T>(IRenderedComponent<MainLayout> page, T value, string label = null) =>
      page.InvokeAsync(() => page.FindComponents<MudSelect<T>>().First(select => label == null || select.Instance.Label == label).Instance.ValueChanged.InvokeAsync(value));

    [Fact]
    public async Task DeviceListNamesAUnitAndTheNameStaysAndShowsInTheMenu()
    {
      var page = RenderPage<GEM.App.Pages.Index>();
      page.WaitForAssertion(() => Assert.Contains(bench.SerialNumber, page.Markup));

      // The field of this unit is found by its placeholder, the serial, which it shows while the
      // unit has no name.
      var nameField = page.FindComponents<MudTextField<string>>().Single(field => field.Instance.Placeholder == bench.SerialNumber);
      await page.InvokeAsync(() => nameField.Instance.ValueChanged.InvokeAsync("Studio B"));

      // A new DeviceNames reads the file back from the settings directory, so the name was saved,
      // not only shown.
      Assert.Equal("Studio B", new DeviceNames(Path.Combine(Program.SettingsDirectory, "DeviceNames.json"))[Device.Id]);
      var information = RenderPage<Information>();
      // A second page rendered afterwards shows the name in the sidebar menu.
      Assert.Contains("Studio B", information.Find(".sidebar").TextContent);
    }

    [Fact]
    public void InformationShowsTheVersionsAndPorts()
    {
      var page = RenderPage<Information>();

      page.WaitForAssertion(() => Assert.Contains("2.4.1", page.Markup), TimeSpan.FromSeconds(3));
      // The USB 1 port is labelled with the port name that the device reports.
      Assert.Contains($"USB1 ({Device.AppSerial1PortName})", page.Markup);
      Assert.Contains("HD 1080P 59.94Hz", page.Markup);
    }

    [Fact]
    public async Task Encoder1SettingAndCaptionTestSwitchReachTheUnit()
    {
      var page = RenderPage<Encoder1Options>();

      await Choose(page, IncomingCaption.Yield);
      // FindComponent takes the first switch on the page, the caption test switch.
      await page.InvokeAsync(() => page.FindComponent<MudSwitch<bool>>().Instance.ValueChanged.InvokeAsync(true));

      // Bit 3 of annunciator byte 2 (value 8) is the caption test bit; the shift binds before the
      // &.
      await Bench.Until(() => bench.Unit.Defaults[8] == (byte)IncomingCaption.Yield && (bench.Unit.Annunciators[2] & 1 << 3) != 0);
      page.WaitForAssertion(() => Assert.Contains("ON", page.FindComponent<MudSwitch<bool>>().Markup));
    }

    [Fact]
    public async Task Encoder2SettingReachesTheUnit()
    {
      var page = RenderPage<Encoder2Options>();

      await Choose(page, BypassCommand.Enabled);

      await Bench.Until(() => bench.Unit.Defaults[75] == (byte)BypassCommand.Enabled);
      page.WaitForAssertion(() => Assert.Equal(BypassCommand.Enabled, page.FindComponent<MudSelect<BypassCommand>>().Instance.Value));
    }

    [Fact]
    public void Caption1SaveButtonEndsSaved()
    {
      var page = RenderPage<Caption1Options>();

      // The button's label turns from "Save defaults" to "Saved defaults" once the save has
      // finished.
      page.FindAll("button").Single(button => button.TextContent.Contains("Save defaults")).Click();

      page.WaitForAssertion(() => Assert.Contains("Saved defaults", page.Markup), TimeSpan.FromSeconds(2));
    }

    [Fact]
    public async Task Caption2SwitchReachesTheUnit()
    {
      var page = RenderPage<Caption2Options>();

      // The fourth switch of the page; switched off, it makes the unit store 1 in byte 87.
      var cdp = page.FindComponents<MudSwitch<bool>>()[3];
      await page.InvokeAsync(() => cdp.Instance.ValueChanged.InvokeAsync(false));

      await Bench.Until(() => bench.Unit.Defaults[87] == 1);
    }

    [Fact]
    public async Task Decoder1SettingReachesTheUnit()
    {
      var page = RenderPage<Decoder1Options>();

      // The label picks one of the page's several selects of the same colour type.
      await Choose(page, Device.Color.Yellow, "Color");

      await Bench.Until(() => bench.Unit.Defaults[31] == (byte)Device.Color.Yellow);
    }

    [Fact]
    public async Task Decoder2SettingReachesTheUnit()
    {
      var page = RenderPage<Decoder2Options>();

      await Choose(page, DecodeSelect.Service2);

      await Bench.Until(() => bench.Unit.Defaults[88] == (byte)DecodeSelect.Service2);
    }

    [Fact]
    public async Task GpiSettingReachesTheUnit()
    {
      var page = RenderPage<GPIOptions>();

      await Choose(page, LiftLines.AllToTop);

      await Bench.Until(() => bench.Unit.Defaults[38] == (byte)LiftLines.AllToTop);
    }

    [Fact]
    public async Task PortSettingReachesTheUnit()
    {
      var page = RenderPage<PortOptions>();

      // The label picks the Serial 2 baud rate among the page's baud rate selects.
      await Choose(page, BaudRate.Baud2400, "Serial 2");

      await Bench.Until(() => bench.Unit.Defaults[51] == (byte)BaudRate.Baud2400);
    }

    [Fact]
    public async Task AudioSettingReachesTheUnit()
    {
      var page = RenderPage<AudioSettings>();

      await page.InvokeAsync(() => page.FindComponent<MudSlider<int>>().Instance.ValueChanged.InvokeAsync(7));

      await Bench.Until(() => bench.Unit.Defaults[48] == 7);
    }

    [Fact]
    public void ManualEmbedsTheManual()
    {
      var page = RenderPage<Manual>();

      Assert.Equal("file/Manual.pdf", page.Find("embed").GetAttribute("src"));
      // Five levels up from the test output folder reaches the folder that holds the app project.
      Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "../../../../../GEM.App/wwwroot/file/Manual.pdf")));
    }

    [Fact]
    public async Task NetworkEditReachesTheUnitAndAcquireLoadsTheSavedBlock()
    {
      var page = RenderPage<NetworkOptions>();

      // The fourth numeric field is the last octet of the address, which the unit keeps in
      // Networking byte 9.
      var ip4 = page.FindComponents<MudNumericField<int>>()[3];
      await page.InvokeAsync(() => ip4.Instance.ValueChanged.InvokeAsync(77));
      await Bench.Until(() => bench.Unit.Networking[9] == 77);

      // Acquire loads the saved networking block, so the octet goes back from 77 to 10.
      page.FindAll("button").Single(button => button.TextContent.Contains("Acquire")).Click();

      page.WaitForAssertion(() => Assert.Contains("Acquired", page.Markup), TimeSpan.FromSeconds(2));
      Assert.Equal(10, Device.UnitIP4);
      // The MAC starts with 02 and then the serial's hex pairs from position 2: a serial
      // "0000000F1257" gives "02:00:00:".
      Assert.Contains($"02:{bench.SerialNumber[2..4]}:{bench.SerialNumber[4..6]}:", page.Markup);
    }

    [Fact]
    public async Task MaintenanceUpdatesTheFirmwareAndResetsTheFpga()
    {
      var page = RenderPage<Maintenance>();
      var app = new byte[3000];
      var fpga = new byte[1500];
      Random.Shared.NextBytes(app);
      Random.Shared.NextBytes(fpga);

      // The upload returns once the page has run the whole update, so it runs beside the checks.
      var input = page.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>();
      var upload = Task.Run(() => input.UploadFiles(InputFileContent.CreateFromBinary(Bench.UpdatePackage(app, fpga).ToArray(), "update.zip")));

      page.WaitForAssertion(() => Assert.Contains("Updated", page.Markup), TimeSpan.FromSeconds(10));
      Assert.Equal(DeviceMode.App, Device.Mode);
      Assert.Equal(app, File.ReadAllBytes(Path.Combine(bench.Unit.ImageFolder, "app.bin")));
      Assert.Equal(fpga, File.ReadAllBytes(Path.Combine(bench.Unit.ImageFolder, "fpga.bin")));

      // The upload is awaited before the reset, so an error it raised shows here and the update
      // call has returned.
      await upload;
      page.FindAll("button").Single(button => button.TextContent.Contains("Reset FPGA")).Click();
      page.WaitForAssertion(() => Assert.Contains("Reset FPGA done", page.Markup), TimeSpan.FromSeconds(2));
    }

    [Fact]
    public void OverlayCoversAPageWhileItsUnitIsAway()
    {
      var page = RenderPage<Encoder1Options>();
      Assert.DoesNotContain("Searching for device", page.Markup);

      // The unit leaves while the page is open; the later dispose detaches it again.
      bench.Unit.Detach();

      page.WaitForAssertion(() => Assert.Contains("Searching for device", page.Markup), TimeSpan.FromSeconds(3));
    }
  }
}
