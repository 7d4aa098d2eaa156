namespace GEM.Core
{
  /// <summary>
  /// Lines that the GPI Lift input raises the captions to.
  /// </summary>
  public enum LiftLines
  {
    LowerTwo,
    LowerThree,
    LowerFour,
    AllToTop
  }

  public enum BypassSetting
  {
    Software,
    Hardware
  }

  public enum AudioMultiplexing
  {
    LeftAndRight,
    LeftOnly,
    RightOnly
  }

  public enum EmbeddedAudioChannel
  {
    Channels1And2,
    Channels3And4,
    Channels5And6,
    Channels7And8,
    Channels9And10,
    Channels11And12,
    Channels13And14,
    Channels15And16
  }

  public enum BaudRate
  {
    Baud1200,
    Baud2400,
    Baud4800,
    Baud9600
  }
}
