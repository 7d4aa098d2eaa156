using System;

namespace GEM.Core
{
  /// <summary>
  /// Thrown when a command needs the device in another mode than the one it is in.
  /// </summary>
  public sealed class InvalidModeException : InvalidOperationException
  {
    public InvalidModeException(DeviceMode current, DeviceMode expected)
      : base($"Device is in mode {current}; the command needs mode {expected}")
    {
      Current = current;
      Expected = expected;
    }

    public DeviceMode Current { get; }

    public DeviceMode Expected { get; }
  }
}
