// Stand-in for Windows.Devices.SerialCommunication.SerialDevice: opens a port of a simulated unit
// (Simulation.SimulatedUnit) by the id that the device watcher reported.
using System;
using System.Threading.Tasks;
using Simulation;
using Windows.Storage.Streams;

namespace Windows.Devices.SerialCommunication
{
  public sealed class SerialDevice : IDisposable
  {
    private readonly SimulatedPort.Connection connection;

    private SerialDevice(SimulatedPort port, SimulatedPort.Connection connection)
    {
      this.connection = connection;
      PortName = port.PortName;
      InputStream = new StreamReference(connection.FromUnit);
      OutputStream = new StreamReference(connection.ToUnit);
    }

    public string PortName { get; }

    public IInputStream InputStream { get; }

    public IOutputStream OutputStream { get; }

    public static string GetDeviceSelector() => SimulatedPort.SerialSelector;

    /// <summary>
    /// Opens the port with that id; <code>null</code> when no such port is present.
    /// </summary>
    public static Task<SerialDevice> FromIdAsync(string deviceId)
    {
      var port = SimulatedUnit.FindPresentPort(deviceId);
      var connection = port?.Open();
      return Task.FromResult(connection == null ? null : new SerialDevice(port, connection));
    }

    public void Dispose() => connection.Close();
  }
}
