using GEM.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MudBlazor.Services;
using Serilog;
using Serilog.Events;
using System;
using System.IO;

namespace GEM.App
{
  public static class Program
  {
    /// <summary>
    /// Where the unit names and the logs are kept: the folder that GEM_SETTINGS_DIRECTORY names,
    /// else GEM in the local application data folder.
    /// </summary>
    public static string SettingsDirectory { get; } = Environment.GetEnvironmentVariable("GEM_SETTINGS_DIRECTORY")
      ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GEM");

    private static readonly Lazy<DeviceManager> deviceManager = new Lazy<DeviceManager>(() => new DeviceManager());

    /// <summary>
    /// The units; created on first use, so that it logs through the logger that Main sets up.
    /// </summary>
    public static DeviceManager DeviceManager => deviceManager.Value;

    public static DeviceNames DeviceNames { get; } = new DeviceNames(Path.Combine(SettingsDirectory, "DeviceNames.json"));

    public static void Main(string[] args)
    {
      Directory.CreateDirectory(SettingsDirectory);
      Log.Logger = new LoggerConfiguration()
        .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
        .Enrich.FromLogContext()
        .WriteTo.Console()
        .WriteTo.File(Path.Combine(SettingsDirectory, "logs", "GEM-.log"), rollingInterval: RollingInterval.Day)
        .CreateLogger();

      try
      {
        // The content root is the program's folder, also when it runs as a Windows service.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Host.UseWindowsService();
        builder.Host.UseSerilog();
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddRazorPages();
        builder.Services.AddServerSideBlazor();
        builder.Services.AddMudServices();

        var app = builder.Build();
        if (!app.Environment.IsDevelopment())
        {
          app.UseExceptionHandler("/Error");
        }
        app.UseStaticFiles();
        app.UseRouting();
        app.MapRazorPages();
        app.MapBlazorHub();
        app.MapFallbackToPage("/_Host");

        // Starts watching the serial ports for units.
        _ = DeviceManager;
        app.Run();
      }
      catch (Exception ex)
      {
        Log.Fatal(ex, "Program stopped");
        throw;
      }
      finally
      {
        Log.CloseAndFlush();
      }
    }
  }
}
