namespace GEM.Core
{
  /// <summary>
  /// The device mode; i.e. the kind of commands it can accept. The pages name some modes
  /// differently, so those names are aliases of the same value.
  /// </summary>
  public enum DeviceMode
  {
    Disconnected,
    Search = Disconnected,

    ConnectingToApp,
    StartingUp = ConnectingToApp,
    Start = ConnectingToApp,

    App,

    ConnectingToBootloader,
    EnteringBootloader = ConnectingToBootloader,
    Boot = ConnectingToBootloader,

    Bootloader,

    UpdatingApp,
    Update = UpdatingApp,

    UpdatingFpga,
    Verify = UpdatingFpga,

    FinalizingUpdate,
    UpdateComplete = FinalizingUpdate,
    InAppRequest = FinalizingUpdate,

    ProgressiveCadence
  }
}
