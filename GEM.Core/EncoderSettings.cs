namespace GEM.Core
{
  /// <summary>
  /// Which of the encoder's three connections feeds a field (Defaults bytes 0, 2, 41, 46 and
  /// their Encoder 2 twins); 3 is no connection.
  /// </summary>
  public enum EncoderPort
  {
    Port1,
    Port2,
    Port3,
    None
  }

  /// <summary>
  /// Operating mode of an encoder field; the pages list the values in this order.
  /// </summary>
  public enum EncoderMode
  {
    Passthrough,
    Reencode,
    Null,
    Ready,
    Insert,
    Newswire2,
    Newswire3
  }

  /// <summary>
  /// The physical port behind a connection; 6 is what the field bytes of the annunciators report
  /// for a passthrough field.
  /// </summary>
  public enum EncoderUART
  {
    USB1,
    USB2,
    Serial1,
    Serial2,
    Ethernet1,
    Ethernet2,
    None
  }

  /// <summary>
  /// Caption channel that a DTVCC service is transcoded from.
  /// </summary>
  public enum TranscoderChannel
  {
    Off,
    CC1,
    CC2,
    CC3,
    CC4
  }

  /// <summary>
  /// Language tag of a transcoded DTVCC service.
  /// </summary>
  public enum TranscoderLanguage
  {
    English,
    Spanish,
    French
  }

  /// <summary>
  /// What the encoder does with captions already on its SDI input; 0 keeps no activity timer.
  /// </summary>
  public enum IncomingCaption
  {
    Pass,
    Yield,
    Strip
  }

  /// <summary>
  /// Commands the encoder ignores.
  /// </summary>
  public enum IgnoredCommands
  {
    None,
    Serial,
    Network,
    All
  }

  /// <summary>
  /// Whether a bypass command is obeyed.
  /// </summary>
  public enum BypassCommand
  {
    Disabled,
    Enabled
  }
}
