namespace GEM.Core
{
  // The Decoder pages list every member of these by name, in value order.

  /// <summary>
  /// Caption channel or DTVCC service that the decoder shows.
  /// </summary>
  public enum DecodeSelect
  {
    CC1,
    CC2,
    CC3,
    CC4,
    Service1,
    Service2
  }

  /// <summary>
  /// Whether decoded captions stay embedded in the output video.
  /// </summary>
  public enum DecodeOutputCC
  {
    Keep,
    Remove
  }

  public enum RecoveryMode
  {
    Off,
    Normal,
    Tokenize,
    NoCodes,
    Alternate
  }

  /// <summary>
  /// Which of the encoder's three connections the recovered data comes from.
  /// </summary>
  public enum RecoveryPort
  {
    Port1,
    Port2,
    Port3
  }

  public enum FontItalics
  {
    Off,
    On
  }

  public enum FontUnderline
  {
    Off,
    On
  }

  public enum FontBold
  {
    Off,
    On
  }

  public enum Opacity
  {
    Solid,
    Flash,
    Translucent,
    Transparent
  }

  /// <summary>
  /// Video that the decoder overlays its captions on.
  /// </summary>
  public enum DecodeVid
  {
    Input1,
    Input2
  }
}
