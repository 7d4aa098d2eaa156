using System;
using System.Collections.Generic;
using System.Linq;

namespace GEM.Core
{
  /// <summary>
  /// Local copy of one of the unit's register blocks. Received data replaces the copy; a local
  /// write updates the copy and hands the changed ranges to the set handler, which sends them.
  /// </summary>
  internal abstract class ShadowArray
  {
    public delegate void SetHandler(IEnumerable<Range> ranges, byte[] data);

    private readonly byte[] data;

    private readonly SetHandler setChangeHandler;

    protected ShadowArray(int length, SetHandler fromSet = null)
    {
      data = new byte[length];
      setChangeHandler = fromSet;
    }

    public int Length => data.Length;

    /// <summary>
    /// Whether the whole block has been received at least once.
    /// </summary>
    public bool IsValid { get; protected set; }

    public byte this[int index]
    {
      get => data[index];
      set => Set(index, new[] { value });
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> at <paramref name="index"/>; the set handler gets each run
    /// of bytes that changed, and nothing when none did.
    /// </summary>
    public void Set(int index, byte[] bytes)
    {
      var ranges = new List<Range>();
      for (var i = 0; i < bytes.Length; i++)
      {
        if (data[index + i] == bytes[i])
        {
          continue;
        }

        var start = index + i;
        while (i < bytes.Length && data[index + i] != bytes[i])
        {
          data[index + i] = bytes[i];
          i++;
        }
        ranges.Add(start..(index + i));
      }

      if (ranges.Count > 0)
      {
        setChangeHandler?.Invoke(ranges, data);
      }
    }

    /// <summary>
    /// Copies received data in at <paramref name="startIndex"/>, as much as fits.
    /// </summary>
    /// <returns>One flag per byte of the block, set where the byte changed.</returns>
    protected bool[] SetFromReceive(int startIndex, ReadOnlySpan<byte> received)
    {
      var changed = new bool[data.Length];
      var count = Math.Min(received.Length, data.Length - startIndex);
      for (var i = 0; i < count; i++)
      {
        changed[startIndex + i] = data[startIndex + i] != received[i];
        data[startIndex + i] = received[i];
      }
      return changed;
    }

    protected static IEnumerable<int> MaskBitsSet(bool[] mask)
    {
      return Enumerable.Range(0, mask.Length).Where(i => mask[i]).ToArray();
    }

    /// <summary>
    /// Receives the way <see cref="Annunciators.Receive"/> does, for the settings blocks.
    /// </summary>
    protected void Receive(Annunciators.ChangeHandler receiveChangeHandler, int startIndex, ReadOnlySpan<byte> received)
    {
      receiveChangeHandler(MaskBitsSet(SetFromReceive(startIndex, received)));

      if (startIndex == 0 && received.Length >= Length)
      {
        IsValid = true;
      }
    }
  }
}
