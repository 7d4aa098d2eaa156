/*
 * Mirrors 11 annunciator entries from received bytes and hands the indices computed for each
 * receive to a callback.
 */
using System;
using System.Collections.Generic;


namespace GEM.Core;


internal sealed class Annunciators : ShadowArray
{
  public const int LENGTH = 11;


  public delegate void ChangeHandler (IEnumerable<int> indices);


  private readonly ChangeHandler receiveChangeHandler;


  public Annunciators (ChangeHandler fromReceive) : base(LENGTH)
  {
    receiveChangeHandler = fromReceive;
  }


  public void Receive (int startIndex, ReadOnlySpan<byte> data)
  {
    receiveChangeHandler(MaskBitsSet(SetFromReceive(startIndex, data)));

    // Validity is set only by a receive that starts at index 0 and covers Length bytes; partial
    // receives leave it unchanged.
    if (startIndex == 0 && data.Length >= Length)
    {
      IsValid = true;
    }
  }   
}
