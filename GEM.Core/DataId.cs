namespace GEM.Core
{
  /// <summary>
  /// The 16-bit id of the data a Notify frame carries; <see cref="Defaults"/> to
  /// <see cref="Defaults"/> + 127 address one byte offset of the Defaults block each.
  /// </summary>
  public enum DataId : ushort
  {
    Annunciators = 0x0001,
    Version = 0x0002,
    Networking = 0x0003,
    Defaults = 0x0100
  }
}
