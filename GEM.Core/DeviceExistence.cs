namespace GEM.Core
{
  /// <summary>
  /// How far a unit has shown itself on its ports: not at all, through its bootloader port only,
  /// or through its application ports.
  /// </summary>
  public enum DeviceExistence
  {
    None,
    Bootloader,
    App
  }
}
