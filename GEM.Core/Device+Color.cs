namespace GEM.Core
{
  public sealed partial class Device
  {
    /// <summary>
    /// Caption colour of the decoder; nested so that it does not clash with MudBlazor's Color in
    /// pages that import both namespaces.
    /// </summary>
    public enum Color
    {
      White,
      Green,
      Blue,
      Cyan,
      Red,
      Yellow,
      Magenta,
      Black
    }
  }
}
