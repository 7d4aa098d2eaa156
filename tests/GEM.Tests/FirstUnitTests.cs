/*
 * Renders the main layout around the device list with bUnit, attaches a simulated unit with a
 * fixed serial, and checks that the program's own device manager brings it to App mode and that
 * the sidebar then shows its serial. The check that the manager starts empty holds only before any
 * other test has attached a unit to it, which the orderer below arranges.
 */
using Bunit;
using GEM.App;
using GEM.App.Shared;
using GEM.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using Simulation;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("GEM.Tests.FirstUnitTestsFirst", "GEM.Tests")]

namespace GEM.Tests
{
  /// <summary>
  /// The program's first unit, which appears while the device list is open. It runs before every
  /// other test, while the program's device manager has seen no unit yet.
  /// </summary>
  public sealed class FirstUnitTests
  {
    [Fact]
    public async Task FirstUnitAppearingWhileTheListIsOpenConnectsAndShowsInTheMenu()
    {
      await using var context = new BunitContext();
      // Loose mode answers the components' JavaScript calls with default results instead of
      // failing.
      context.JSInterop.Mode = JSRuntimeMode.Loose;
      context.Services.AddMudServices();
      context.Services.AddSingleton<IWebHostEnvironment>(WebApplication.CreateBuilder().Environment);
      Assert.Empty(Program.DeviceManager);
      var page = context.Render<MainLayout>(parameters => parameters.Add(layout => layout.Body, body =>
      {
        body.OpenComponent<GEM.App.Pages.Index>(0);
        body.CloseComponent();
      }));

      var unit = SimulatedUnit.Attach("0000000F1257");
      try
      {
        // Id 0 gives the default device, which the manager's first unit becomes.
        await Bench.Until(() => Program.DeviceManager.GetDeviceBySerialNumber(0).Mode == DeviceMode.App);
        page.WaitForAssertion(() => Assert.Contains("0000000F1257", page.Find(".sidebar").TextContent));
      }
      finally
      {
        // Detaching in finally keeps the unit from staying attached for later tests when a wait
        // fails.
        unit.Detach();
      }
    }
  }

  public sealed class FirstUnitTestsFirst : ITestCollectionOrderer
  {
    /// <summary>
    /// OrderBy is stable: the collection whose name ends in FirstUnitTests sorts first, and the
    /// others keep their order.
    /// </summary>
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
      testCollections.OrderBy(collection => collection.DisplayName.EndsWith(nameof(FirstUnitTests)) ? 0 : 1);
  }
}
