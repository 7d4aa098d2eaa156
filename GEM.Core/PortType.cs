namespace GEM.Core
{
  /// <summary>
  /// The role of one of a unit's USB serial ports.
  /// </summary>
  public enum PortType
  {
    Unknown,
    AppManagement,
    AppSerial1,
    AppSerial2,
    Bootloader
  }
}
