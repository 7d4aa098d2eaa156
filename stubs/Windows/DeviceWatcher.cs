// Stand-in for Windows.Devices.Enumeration: a watcher that reports the ports of the simulated
// units (Simulation.SimulatedUnit) as they appear and leave.
using System;
using System.Threading.Tasks;
using Simulation;
using Windows.Foundation;

namespace Windows.Devices.Enumeration
{
  public sealed class DeviceInformation
  {
    internal DeviceInformation(string id, string name)
    {
      Id = id;
      Name = name;
    }

    public string Id { get; }

    public string Name { get; }

    public static DeviceWatcher CreateWatcher(string aqsFilter) => new DeviceWatcher(aqsFilter);
  }

  public sealed class DeviceInformationUpdate
  {
    internal DeviceInformationUpdate(string id) => Id = id;

    public string Id { get; }
  }

  public sealed class DeviceWatcher
  {
    private readonly string aqsFilter;

    internal DeviceWatcher(string aqsFilter) => this.aqsFilter = aqsFilter;

    public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;

    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;

    /// <summary>
    /// Reports every port present now, then each port that appears or leaves, on the thread
    /// pool as the real watcher does.
    /// </summary>
    public void Start()
    {
      if (aqsFilter != SimulatedPort.SerialSelector)
      {
        return;
      }

      foreach (var port in SimulatedUnit.Watch(OnPortAdded, OnPortRemoved))
      {
        OnPortAdded(port);
      }
    }

    private void OnPortAdded(SimulatedPort port) =>
      Task.Run(() => Added?.Invoke(this, new DeviceInformation(port.Id, port.Name)));

    private void OnPortRemoved(SimulatedPort port) =>
      Task.Run(() => Removed?.Invoke(this, new DeviceInformationUpdate(port.Id)));
  }
}
