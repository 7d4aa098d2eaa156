// Part of the simulated captioning unit (a device stand-in): one of its USB serial ports.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Simulation
{
  public sealed class SimulatedPort
  {
    /// <summary>
    /// The selector of serial ports (the serial port device interface class).
    /// </summary>
    internal const string SerialSelector = "System.Devices.InterfaceClassGuid:=\"{86E0D1E0-8089-11D0-9CE4-08003E301F73}\"";

    private readonly Func<Connection, Task> serve;

    private readonly List<Connection> connections = new List<Connection>();

    /// <param name="serve">Talks to one connection until it closes; <code>null</code> for a data port.</param>
    internal SimulatedPort(string id, string portName, Func<Connection, Task> serve)
    {
      Id = id;
      PortName = portName;
      this.serve = serve;
    }

    public string Id { get; }

    public string PortName { get; }

    public string Name => $"USB Serial Device ({PortName})";

    /// <summary>
    /// Whether the port is on the bus; only then can it be opened.
    /// </summary>
    private bool present;

    internal IEnumerable<Connection> Connections
    {
      get
      {
        lock (connections)
        {
          return connections.ToArray();
        }
      }
    }

    internal Connection Open()
    {
      var connection = new Connection();
      lock (connections)
      {
        if (!present)
        {
          return null;
        }
        connections.Add(connection);
      }

      if (serve != null)
      {
        Task.Run(() => serve(connection));
      }
      return connection;
    }

    /// <summary>
    /// The port comes onto the bus.
    /// </summary>
    internal void Appear()
    {
      lock (connections)
      {
        present = true;
      }
    }

    /// <summary>
    /// The port leaves the bus: every open connection is cut.
    /// </summary>
    internal void Remove()
    {
      lock (connections)
      {
        present = false;
        foreach (var connection in connections)
        {
          connection.Close();
        }
        connections.Clear();
      }
    }

    internal sealed class Connection
    {
      public PipeStream ToUnit { get; } = new PipeStream();

      public PipeStream FromUnit { get; } = new PipeStream();

      public void Close()
      {
        ToUnit.Abort();
        FromUnit.Abort();
      }
    }
  }
}
