namespace GEM.Core
{
  /// <summary>
  /// What an encoder field is doing now, as worked out from the annunciators.
  /// </summary>
  public enum CurrentFieldMode
  {
    None,
    Bypass,
    Reencode,
    Null,
    Ready,
    Insert,
    Newswire2,
    Newswire3,
    Bridge,
    Test,
    /// <summary>
    /// Bypassed by the GPI bypass input (annunciator byte 10).
    /// </summary>
    GpiBypass
  }
}
