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
    MPA = Mpa,
    Ustv,
    USTV = Ustv,
    CanadianEnglish,
    CanEnglish = CanadianEnglish,
    CanadianFrench,
    CanFrench = CanadianFrench
  }

  /// <summary>
  /// U.S. TV content flags of the V-Chip data: violence, sex, language and dialogue.
  /// </summary>
  [Flags]
  public enum VChipFlag
  {
    V = 1 << 0,
    VChip = V,
    S = 1 << 1,
    STrick = S,
    Show = S,
    L = 1 << 2,
    LTrick = L,
    Link = L,
    D = 1 << 3,
    DTrick = D,
    Descriptor = D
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
