using System;

namespace GEM.Core
{
  /// <summary>
  /// The unit's 20-byte networking block: MAC, IP address, CIDR, gateway, the two ports and DHCP.
  /// </summary>
  internal sealed class Networking : ShadowArray
  {
    public const int LENGTH = 20;

    private readonly Annunciators.ChangeHandler receiveChangeHandler;

    public Networking(Annunciators.ChangeHandler fromReceive, SetHandler fromSet) : base(LENGTH, fromSet)
    {
      receiveChangeHandler = fromReceive;
    }

    public void Receive(int startIndex, ReadOnlySpan<byte> data) => Receive(receiveChangeHandler, startIndex, data);
  }
}
