namespace GEM.Core
{
  /// <summary>
  /// Byte 0 of every frame on a management or bootloader port. The commands mirror the port
  /// methods; the unit answers app commands with <see cref="Notify"/> and bootloader commands with
  /// <see cref="DfuNotify"/> (byte 1 the command answered, then its data).
  /// </summary>
  public enum PacketType : byte
  {
    Notify = 0x01,
    DfuNotify = 0x02,

    Reset = 0x10,
    GetVersion = 0x11,
    GetDefaults = 0x12,
    GetNetworking = 0x13,
    SetDefaults = 0x14,
    SetNetworking = 0x15,
    LoadFactoryDefaults = 0x16,
    LoadUserDefaults = 0x17,
    SaveUserDefaults = 0x18,
    AcquireNetwork = 0x19,
    ApplyNetwork = 0x1A,
    ResetNetwork = 0x1B,
    SetCaption1Test = 0x1C,
    SetCaption2Test = 0x1D,
    EnterDfuMode = 0x1E,
    FpgaReset = 0x1F,

    ExitDfuMode = 0x20,
    WriteImage = 0x21
  }
}
