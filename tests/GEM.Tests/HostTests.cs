/*
 * Starts the app's host in memory through WebApplicationFactory, with DeviceNames naming the app's
 * assembly, and fetches the main page and the error page with its client.
 */
using GEM.App;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace GEM.Tests
{
  /// <summary>
  /// The host that Program.Main builds.
  /// </summary>
  public class HostTests : IClassFixture<WebApplicationFactory<DeviceNames>>
  {
    private readonly HttpClient client;

    /// <summary>
    /// The factory is shared by the whole class.
    /// </summary>
    public HostTests(WebApplicationFactory<DeviceNames> factory) => client = factory.CreateClient();

    [Fact]
    public async Task ServesTheAppPage()
    {
      var page = await client.GetStringAsync("/");

      Assert.Contains("_framework/blazor.server.js", page);
      Assert.Contains("_content/MudBlazor/MudBlazor.min.css", page);
    }

    [Fact]
    public async Task ServesTheErrorPage()
    {
      var page = await client.GetStringAsync("/Error");

      Assert.Contains("An error occurred while processing your request.", page);
    }
  }
}
