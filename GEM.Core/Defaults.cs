using System;

namespace GEM.Core
{
  /// <summary>
  /// The unit's 128-byte settings block: Encoder 1 from offset 0, Encoder 2 from offset 64.
  /// </summary>
  internal sealed class Defaults : ShadowArray
  {
    public const int LENGTH = 128;

    private readonly Annunciators.ChangeHandler receiveChangeHandler;

    public Defaults(Annunciators.ChangeHandler fromReceive, SetHandler fromSet) : base(LENGTH, fromSet)
    {
      receiveChangeHandler = fromReceive;
    }

    public void Receive(int startIndex, ReadOnlySpan<byte> data) => Receive(receiveChangeHandler, startIndex, data);
  }
}
