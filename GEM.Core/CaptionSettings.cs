using System;

namespace GEM.Core
{
  /// <summary>
  /// Ratings system of the V-Chip data; the Caption pages' menus pass these values as 0 to 4.
  /// </summary>
  public enum VChipAdvisory
  {
    Disabled,
    Mpa,
    Ustv,
    CanadianEnglish,
    CanadianFrench
  }

  /// <summary>
  /// U.S. TV content flags of the V-Chip data: violence, sex, language and dialogue.
  /// </summary>
  [Flags]
  public enum VChipFlag
  {
    V = 1 << 0,
    S = 1 << 1,
    L = 1 << 2,
    D = 1 << 3
  }

  /// <summary>
  /// What goes into the field that is not encoded.
  /// </summary>
  public enum OtherFieldMode
  {
    Reencode,
    Null
  }

  /// <summary>
  /// Where caption data goes in SD video.
  /// </summary>
  public enum SDEncodingMode
  {
    VancAndVbi,
    VancOnly,
    VbiOnly
  }
}
