namespace GEM.Core
{
  /// <summary>
  /// The device mode; i.e. the kind of commands it can accept.
  /// </summary>
  public enum DeviceMode
  {
    Disconnected,

    ConnectingToApp,

    App,

    ConnectingToBootloader,

    Bootloader,

    UpdatingApp,

    UpdatingFpga,

    FinalizingUpdate,

    ProgressiveCadence
  }
}
