namespace GEM.Core
{
  /// <summary>
  /// The two-bit video standard of an SDI input (annunciator bytes 4 and 7, bits 5 and 6).
  /// </summary>
  public enum VideoStandards
  {
    SD,
    HD,
    _3GB,
    _3GA
  }

  /// <summary>
  /// The five-bit video format of an SDI input (annunciator bytes 4 and 7, bits 0 to 4); codes 3
  /// to 26 are the HD formats.
  /// </summary>
  public enum VideoFormats
  {
    NTSC = 1,
    PAL = 2,
    _720p60 = 3,
    _2160pSF30 = 26
  }
}
