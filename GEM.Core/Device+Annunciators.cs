using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GEM.Core
{
  public partial class Device
	{
    [NotifyOnAnnunciatorsChanged(0)]
    public bool USB1 => (Annunciators[0] & (1 << 0)) > 0;

    [NotifyOnAnnunciatorsChanged(0)]
    public bool USB2 => (Annunciators[0] & (1 << 1)) > 0;

    [NotifyOnAnnunciatorsChanged(0)]
    public bool Serial1 => (Annunciators[0] & (1 << 2)) > 0;

    [NotifyOnAnnunciatorsChanged(0)]
    public bool Serial2 => (Annunciators[0] & (1 << 3)) > 0;

    [NotifyOnAnnunciatorsChanged(0)]
    public bool Ethernet1 => (Annunciators[0] & (1 << 4)) > 0;

    [NotifyOnAnnunciatorsChanged(0)]
    public bool Ethernet2 => (Annunciators[0] & (1 << 5)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool Port1 => (Annunciators[1] & (1 << 0)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool Port2 => (Annunciators[1] & (1 << 1)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool Port3 => (Annunciators[1] & (1 << 2)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool E1Data => (Annunciators[1] & (1 << 0 | 1 << 1 | 1 << 2)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool E1DataN => (Annunciators[1] & (1 << 3)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool Port4 => (Annunciators[1] & (1 << 4)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool Port5 => (Annunciators[1] & (1 << 5)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool Port6 => (Annunciators[1] & (1 << 6)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool E2Data => (Annunciators[1] & (1 << 4 | 1 << 5 | 1 << 6)) > 0;

    [NotifyOnAnnunciatorsChanged(1)]
    public bool E2DataN => (Annunciators[1] & (1 << 7)) > 0;

    [NotifyOnAnnunciatorsChanged(2)]
    public bool E1F1Re => (Annunciators[2] & (1 << 0)) > 0;

    [NotifyOnAnnunciatorsChanged(2)]
    public bool E1F2Re => (Annunciators[2] & (1 << 1)) > 0;

    [NotifyOnAnnunciatorsChanged(2)]
    public bool E1XDS => (Annunciators[2] & (1 << 2)) > 0;

    [NotifyOnAnnunciatorsChanged(2)]
    public bool E1Test => (Annunciators[2] & (1 << 3)) > 0;

    [NotifyOnAnnunciatorsChanged(2)]
    public bool Fault1 => (Annunciators[2] & (1 << 4)) > 0;

    [NotifyOnAnnunciatorsChanged(2)]
    public bool Fault2 => (Annunciators[2] & (1 << 5)) > 0;

    [NotifyOnAnnunciatorsChanged(2)]
    public bool Fault3 => (Annunciators[2] & (1 << 6)) > 0;

    [NotifyOnAnnunciatorsChanged(2)]
    public bool ActiveFaults => (Annunciators[2] & (1 << 4 | 1 << 5 | 1 << 6)) > 0;

    [NotifyOnAnnunciatorsChanged(3)]
    public bool E2F1Re => (Annunciators[3] & (1 << 0)) > 0;

    [NotifyOnAnnunciatorsChanged(3)]
    public bool E2F2Re => (Annunciators[3] & (1 << 1)) > 0;

    [NotifyOnAnnunciatorsChanged(3)]
    public bool E2XDS => (Annunciators[3] & (1 << 2)) > 0;

    [NotifyOnAnnunciatorsChanged(3)]
    public bool E2Test => (Annunciators[3] & (1 << 3)) > 0;

    [NotifyOnAnnunciatorsChanged(3)]
    public bool Power1 => (Annunciators[3] & (1 << 4)) > 0;

    [NotifyOnAnnunciatorsChanged(3)]
    public bool Power2 => (Annunciators[3] & (1 << 5)) > 0;

    [NotifyOnAnnunciatorsChanged(3)]
    public bool AudioPresent => (Annunciators[3] & (1 << 6)) > 0;

    [NotifyOnAnnunciatorsChanged(3)]
    public bool USBAudio => (Annunciators[3] & (1 << 7)) > 0;

    /// <summary>
    /// The standard is in bits 5–6; for example, 0xC0 gives standard 2 and also sets the lock bit
    /// 7.
    /// </summary>
    [NotifyOnAnnunciatorsChanged(4)]
    public VideoStandards E1Standard => (VideoStandards)((Annunciators[4] & (1 << 5 | 1 << 6)) >> 5);

    [NotifyOnAnnunciatorsChanged(4)]
    public bool E1Locked => (Annunciators[4] & (1 << 7)) > 0;

    [NotifyOnAnnunciatorsChanged(4)]
    public VideoFormats E1Format => (VideoFormats)(Annunciators[4] & (1 << 0 | 1 << 1 | 1 << 2 | 1 << 3 | 1 << 4));

    /// <summary>
    /// The field byte holds the mode in bits 0–2, the port in bits 3–5 and the invalid flag in bit
    /// 6; for example, 0x4B gives mode 3, port 1 and invalid.
    /// </summary>
    [NotifyOnAnnunciatorsChanged(2, 5, 10)]
    public CurrentFieldMode CurrentE1F1Mode => CurrentEncodeFieldMode(false, 0, (byte)(Annunciators[5] & (1 << 0 | 1 << 1 | 1 << 2)), (byte)((Annunciators[5] >> 3) & (1 << 0 | 1 << 1 | 1 << 2)), (byte)((Annunciators[5] >> 6) & (1 << 0)));

    /// <summary>
    /// Bits 3–5 of the field byte, so 0x2A (binary 00101010) gives port 5.
    /// </summary>
    [NotifyOnAnnunciatorsChanged(5, 10)]
    public EncoderUART CurrentE1F1Port => (EncoderUART)((Annunciators[5] >> 3) & (1 << 0 | 1 << 1 | 1 << 2));

    [NotifyOnAnnunciatorsChanged(2, 6, 10)]
    public CurrentFieldMode CurrentE1F2Mode => CurrentEncodeFieldMode(false, 1, (byte)(Annunciators[6] & (1 << 0 | 1 << 1 | 1 << 2)), (byte)((Annunciators[6] >> 3) & (1 << 0 | 1 << 1 | 1 << 2)), (byte)((Annunciators[6] >> 6) & (1 << 0)));

    [NotifyOnAnnunciatorsChanged(6, 10)]
    public EncoderUART CurrentE1F2Port => (EncoderUART)((Annunciators[6] >> 3) & (1 << 0 | 1 << 1 | 1 << 2));

    [NotifyOnAnnunciatorsChanged(7)]
    public VideoStandards E2Standard => (VideoStandards)((Annunciators[7] & (1 << 5 | 1 << 6)) >> 5);

    [NotifyOnAnnunciatorsChanged(7)]
    public bool E2Locked => (Annunciators[7] & (1 << 7)) > 0;

    [NotifyOnAnnunciatorsChanged(7)]
    public VideoFormats E2Format => (VideoFormats)(Annunciators[7] & (1 << 0 | 1 << 1 | 1 << 2 | 1 << 3 | 1 << 4));

    [NotifyOnAnnunciatorsChanged(3, 8, 10)]
    public CurrentFieldMode CurrentE2F1Mode => CurrentEncodeFieldMode(true, 0, (byte)(Annunciators[8] & (1 << 0 | 1 << 1 | 1 << 2)), (byte)((Annunciators[8] >> 3) & (1 << 0 | 1 << 1 | 1 << 2)), (byte)((Annunciators[8] >> 6) & (1 << 0)));

    [NotifyOnAnnunciatorsChanged(8, 10)]
    public EncoderUART CurrentE2F1Port => (EncoderUART)((Annunciators[8] >> 3) & (1 << 0 | 1 << 1 | 1 << 2));

    [NotifyOnAnnunciatorsChanged(3, 9, 10)]
    public CurrentFieldMode CurrentE2F2Mode => CurrentEncodeFieldMode(true, 1, (byte)(Annunciators[9] & (1 << 0 | 1 << 1 | 1 << 2)), (byte)((Annunciators[9] >> 3) & (1 << 0 | 1 << 1 | 1 << 2)), (byte)((Annunciators[9] >> 6) & (1 << 0)));

    [NotifyOnAnnunciatorsChanged(9, 10)]
    public EncoderUART CurrentE2F2Port => (EncoderUART)((Annunciators[9] >> 3) & (1 << 0 | 1 << 1 | 1 << 2));

    [NotifyOnAnnunciatorsChanged(10)]
    public bool E1Lift => (Annunciators[10] & (1 << 0)) > 0;

    [NotifyOnAnnunciatorsChanged(10)]
    public bool E1Bypass => (Annunciators[10] & (1 << 1)) > 0;

    [NotifyOnAnnunciatorsChanged(10)]
    public bool E1DecodeSw => (Annunciators[10] & (1 << 2)) > 0;

    [NotifyOnAnnunciatorsChanged(10)]
    public bool E1EncodeSw => (Annunciators[10] & (1 << 3)) > 0;

    [NotifyOnAnnunciatorsChanged(10)]
    public bool E2Lift => (Annunciators[10] & (1 << 4)) > 0;

    [NotifyOnAnnunciatorsChanged(10)]
    public bool E2Bypass => (Annunciators[10] & (1 << 5)) > 0;

    [NotifyOnAnnunciatorsChanged(10)]
    public bool E2DecodeSw => (Annunciators[10] & (1 << 6)) > 0;

    [NotifyOnAnnunciatorsChanged(10)]
    public bool E2EncodeSw => (Annunciators[10] & (1 << 7)) > 0;

    /// <summary>
    /// Remote bypass, then test, take priority over the per-field mode bits for the selected
    /// encoder.
    /// </summary>
    private CurrentFieldMode CurrentEncodeFieldMode(bool e2, byte field, byte currentMode, byte currentPort, byte isInvalid)
    {
      if (E1Bypass && !e2)
        return CurrentFieldMode.GpiBypass;
      if (E2Bypass && e2)
        return CurrentFieldMode.GpiBypass;
      if (E1Test && !e2)
        return CurrentFieldMode.Test;
      if (E2Test && e2)
        return CurrentFieldMode.Test;

      switch (currentPort)
      {
        // Port value 6 uses the passthrough mode table; every other port value uses the insert
        // table below.
        case 6: // passthrough
          switch (currentMode)
          {
            case 0: // passthrough
              return CurrentFieldMode.None;
            case 1: // reencode
              return CurrentFieldMode.Reencode;
            case 2: // null
              return CurrentFieldMode.Null;
            case 3: // test
              return CurrentFieldMode.Test;
            case 4: // bypass
              return CurrentFieldMode.GpiBypass;
            default:
              return CurrentFieldMode.None;
          }
        default:
          // When the invalid bit (bit 6 of the field byte) is set, the field reports Null whatever
          // its mode.
          if (isInvalid != 0)
            return CurrentFieldMode.Null;
          switch (currentMode)
          {
            // Mode 4 reports Reencode whenever the matching re-encode annunciator bit is set for
            // this encoder and field.
            case 4: // not bypass or test, must be insert
              if (field == 0 && E1F1Re && !e2)
                return CurrentFieldMode.Reencode;
              if (field == 0 && E2F1Re && e2)
                return CurrentFieldMode.Reencode;
              if (field == 1 && E1F2Re && !e2)
                return CurrentFieldMode.Reencode;
              if (field == 1 && E2F2Re && e2)
                return CurrentFieldMode.Reencode;
              return CurrentFieldMode.Insert;
            case 0: // passthrough
              return CurrentFieldMode.Bypass;
            case 1: // reencode
              return CurrentFieldMode.Reencode;
            case 2: // null
              return CurrentFieldMode.Null;
            case 3: // ready
              return CurrentFieldMode.Ready;
            case 5: // newswire 2
              return CurrentFieldMode.Newswire2;
            case 6: // newswire 3
              return CurrentFieldMode.Newswire3;
            default:
              return CurrentFieldMode.None;
          }
      }
    }

    #region Encoder 1

    /// <summary>
    /// Port to send Field 1 of the encoder; one of <see cref="EncoderPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(0)]
    public EncoderPort E1F1Port
    {
      get => (EncoderPort)Defaults[0];
      set
      {
        var mode = E1F1Mode;
        // Port and mode are written together: without a port the mode is capped at Passthrough,
        // and with a port it is raised to at least Ready.
        if (value == EncoderPort.None && mode > EncoderMode.Passthrough)
        {
          mode = EncoderMode.Passthrough;
        }
        if (value != EncoderPort.None && mode < EncoderMode.Ready)
        {
          mode = EncoderMode.Ready;
        }

        // A two-byte write at offset 0 updates port and mode together.
        Defaults.Set(0, new byte[] { (byte)value, (byte)mode });
      }
    }

    /// <summary>
    /// Operating mode to send Field 1 of the encoder; one of <see cref="EncoderMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(1)]
    public EncoderMode E1F1Mode
    {
      get => (EncoderMode)Defaults[1];
      set
      {
        var port = E1F1Port;
        if (value < EncoderMode.Ready)
        {
          port = EncoderPort.None;
        }
        else if (E1F1Port == EncoderPort.None)
        {
          port = EncoderPort.Port1;
          if (E1F2Port == EncoderPort.Port1)
          {
            port = EncoderPort.Port2;
          }
        }

        Defaults.Set(0, new byte[] { (byte)port, (byte)value });
      }
    }

    /// <summary>
    /// Port to send Field 2 of the encoder; one of <see cref="EncoderPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(2)]
    public EncoderPort E1F2Port
    {
      get => (EncoderPort)Defaults[2];
      set
      {
        var mode = E1F2Mode;
        if (value == EncoderPort.None && mode > EncoderMode.Passthrough)
        {
          mode = EncoderMode.Passthrough;
        }
        if (value != EncoderPort.None && mode < EncoderMode.Ready)
        {
          mode = EncoderMode.Ready;
        }

        Defaults.Set(2, new byte[] { (byte)value, (byte)mode });
      }
    }

    /// <summary>
    /// Operating mode to send Field 2 of the encoder; one of <see cref="EncoderMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(3)]
    public EncoderMode E1F2Mode
    {
      get => (EncoderMode)Defaults[3];
      set
      {
        var port = E1F2Port;
        if (value < EncoderMode.Ready)
        {
          port = EncoderPort.None;
        }
        else if (E1F2Port == EncoderPort.None)
        {
          port = EncoderPort.Port1;
          if (E1F1Port == EncoderPort.Port1)
          {
            port = EncoderPort.Port2;
          }
        }

        Defaults.Set(2, new byte[] { (byte)port, (byte)value });
      }
    }

    /// <summary>
    /// Transcoder channel to transcode to; one of <see cref="TranscoderChannel"/>
    /// </summary>
    [NotifyOnDefaultsChanged(4)]
    public TranscoderChannel E1S1Channel
    {
      get => (TranscoderChannel)Defaults[4];
      set => Defaults[4] = (byte)value;
    }

    /// <summary>
    /// Transcoder language to transcode to; one of <see cref="TranscoderLanguage"/>
    /// </summary>
    [NotifyOnDefaultsChanged(5)]
    public TranscoderLanguage E1S1Language
    {
      get => (TranscoderLanguage)Defaults[5];
      set => Defaults[5] = (byte)value;
    }

    /// <summary>
    /// Transcoder channel to transcode to; one of <see cref="TranscoderChannel"/>
    /// </summary>
    [NotifyOnDefaultsChanged(6)]
    public TranscoderChannel E1S2Channel
    {
      get => (TranscoderChannel)Defaults[6];
      set => Defaults[6] = (byte)value;
    }

    /// <summary>
    /// Transcoder language to transcode to; one of <see cref="TranscoderLanguage"/>
    /// </summary>
    [NotifyOnDefaultsChanged(7)]
    public TranscoderLanguage E1S2Language
    {
      get => (TranscoderLanguage)Defaults[7];
      set => Defaults[7] = (byte)value;
    }

    /// <summary>
    /// Incoming caption selection; one of <see cref="IncomingCaption"/>
    /// </summary>
    [NotifyOnDefaultsChanged(8)]
    public IncomingCaption E1InCaption
    {
      get => (IncomingCaption)Defaults[8];
      set => Defaults[8] = (byte)value;
    }

    /// <summary>
    /// Activity timer in minutes (1-60 range)
    /// </summary>
    [NotifyOnDefaultsChanged(9)]
    public int E1ActTimer
    {
      // Stored zero-based, so the stored byte 0 reads as 1 minute and 59 reads as 60.
      get => Defaults[9] + 1;
      set => Defaults[9] = (byte)(value - 1);
    }

    /// <summary>
    /// Commands to ignore; one of <see cref="IgnoredCommands"/>
    /// </summary>
    [NotifyOnDefaultsChanged(10)]
    public IgnoredCommands E1IgnoredCommands
    {
      get => (IgnoredCommands)Defaults[10];
      set => Defaults[10] = (byte)value;
    }

    /// <summary>
    /// Bypass mechanism; one of <see cref="BypassCommand"/>
    /// </summary>
    [NotifyOnDefaultsChanged(11)]
    public BypassCommand E1BypassCommand
    {
      get => (BypassCommand)Defaults[11];
      set => Defaults[11] = (byte)value;
    }

    /// <summary>
    /// Ratings advisory system to use for V-Chip data embedded in
    /// <see cref="E1AvailableVChipFlags"/>; one of <see cref="VChipAdvisory"/>
    /// </summary>
    [NotifyOnDefaultsChanged(12, 13, 14)]
    public VChipAdvisory E1VChipAdvisory
    {
      get => (VChipAdvisory)Defaults[12];
      set
      {
        if (Defaults[12] != (byte)value)
        {
          var availableFlags = AvailableVChipFlagsForRating(value, 0);

          // Changing the advisory resets the rating to 0 and keeps only the flags allowed by the
          // new advisory's rating 0.
          Defaults.Set(12, new byte[] { (byte)value, 0, (byte)(E1VChipFlag & availableFlags) });
        }
      }
    }

    /// <summary>
    /// Rating from the <see cref="E1VChipAdvisory"/> system to embed in V-Chip data.
    /// </summary>
    [NotifyOnDefaultsChanged(12, 13, 14)]
    public int E1VChipRating
    {
      get => Defaults[13];
      set
      {
        if (Defaults[13] != (byte)value)
        {
          var availableFlags = AvailableVChipFlagsForRating(E1VChipAdvisory, value);

          Defaults.Set(13, new byte[] { (byte)value, (byte)(E1VChipFlag & availableFlags) });
        }
      }
    }

    /// <summary>
    /// V-Chip flags to embed, as allowed by <see cref="E1VChipAdvisory"/>
    /// and <see cref="E1VChipRating"/>; <see cref="VChipFlag"/>
    /// </summary>
    [NotifyOnDefaultsChanged(12, 13, 14)]
    public VChipFlag E1VChipFlag
    {
      get => (VChipFlag)Defaults[14];
      // Flags not allowed by the current advisory and rating are dropped before storing.
      set => Defaults[14] = (byte)(value & E1AvailableVChipFlags);
    }

    /// <summary>
    /// Whether or not TSID is enabled
    /// </summary>
    [NotifyOnDefaultsChanged(15)]
    public bool E1TsidEnabled
    {
      get => Defaults[15] != 0;
      set => Defaults[15] = (byte)(value ? 1 : 0);
    }

    /// <summary>
    /// TSID value to set into received packets if <see cref="E1TsidEnabled"/>
    /// is <code>true</code>
    /// </summary>
    [NotifyOnDefaultsChanged(16, 17)]
    public ushort E1Tsid
    {
      // Stored little-endian; for example, 0x1234 is held as byte 16 = 0x34 and byte 17 = 0x12.
      get => (ushort)(Defaults[16] | (Defaults[17] << 8));
      set => Defaults.Set(16, new byte[] { (byte)(value & 0xFF), (byte)(value >> 8) });
    }

    [NotifyOnDefaultsChanged(18)]
    public int E1CdpInsertionLine
    {
      get => Defaults[18];
      set => Defaults[18] = (byte)value;
    }

    /// <summary>
    /// Which field to insert generated <see cref="PacketType"/> packets into; one of <see cref="OtherFieldMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(19)]
    public OtherFieldMode E1OtherFieldMode
    {
      get => (OtherFieldMode)Defaults[19];
      set => Defaults[19] = (byte)value;
    }

    /// <summary>
    /// Whether or not SD video should be uypsampled or converted to HD video; one of <see cref="SDEncodingMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(20)]
    public SDEncodingMode E1SDEncodingMode
    {
      get => (SDEncodingMode)Defaults[20];
      set => Defaults[20] = (byte)value;
    }

    /// <summary>
    /// Whether or not CEA-608/CC1-4/TT1-4 caption data is generated from SCTE-104 captoin commands
    /// </summary>
    [NotifyOnDefaultsChanged(21)]
    public bool E1Cea608CaptionEnabled
    {
      // Inverted encoding: a stored 0 means enabled.
      get => Defaults[21] == 0;
      set => Defaults[21] = (byte)(value ? 0 : 1);
    }

    /// <summary>
    /// Whether or not CEA-708/DTVCC service 1-4 caption data is generated from SCTE-104 captoin commands
    /// </summary>
    [NotifyOnDefaultsChanged(22)]
    public bool E1Cea708CaptionEnabled
    {
      get => Defaults[22] == 0;
      set => Defaults[22] = (byte)(value ? 0 : 1);
    }

    /// <summary>
    /// Whether or not EIA-708 CDP descriptors are included with caption data
    /// </summary>
    [NotifyOnDefaultsChanged(23)]
    public bool E1CdpDescriptorEnabled
    {
      get => Defaults[23] == 0;
      set => Defaults[23] = (byte)(value ? 0 : 1);
    }

    /// <summary>
    /// Decoder selection; one of <see cref="DecodeSelect"/>
    /// </summary>
    [NotifyOnDefaultsChanged(24)]
    public DecodeSelect E1DecodeSelect
    {
      get => (DecodeSelect)Defaults[24];
      set => Defaults[24] = (byte)value;
    }

    /// <summary>
    /// Caption data decoder selection; one of <see cref="DecodeOutputCC"/>
    /// </summary>
    [NotifyOnDefaultsChanged(25)]
    public DecodeOutputCC E1DecodeOutputCC
    {
      get => (DecodeOutputCC)Defaults[25];
      set => Defaults[25] = (byte)value;
    }

    /// <summary>
    /// Whether the decoder should attempt to recover (i.e., skip over) data that contains errors; one of <see cref="RecoveryMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(26)]
    public RecoveryMode E1RecoveryMode
    {
      get => (RecoveryMode)Defaults[26];
      set => Defaults[26] = (byte)value;
    }

    /// <summary>
    /// Whether the decoder should recover the data from Field1 or Field2 (if <see cref="E1RecoveryMode"/> is <see cref="RecoveryMode.Recovery"/>); one of <see cref="RecoveryPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(27)]
    public RecoveryPort E1RecoveryPort
    {
      get => (RecoveryPort)Defaults[27];
      set => Defaults[27] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="FontItalics"/>
    /// </summary>
    [NotifyOnDefaultsChanged(28)]
    public FontItalics E1FontItalics
    {
      get => (FontItalics)Defaults[28];
      set => Defaults[28] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="FontUnderline"/>
    /// </summary>
    [NotifyOnDefaultsChanged(29)]
    public FontUnderline E1FontUnderline
    {
      get => (FontUnderline)Defaults[29];
      set => Defaults[29] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="FontBold"/>
    /// </summary>
    [NotifyOnDefaultsChanged(30)]
    public FontBold E1FontBold
    {
      get => (FontBold)Defaults[30];
      set => Defaults[30] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Color"/>
    /// </summary>
    [NotifyOnDefaultsChanged(31)]
    public Color E1ForegroundColor
    {
      get => (Color)Defaults[31];
      set => Defaults[31] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Opacity"/>
    /// </summary>
    [NotifyOnDefaultsChanged(32)]
    public Opacity E1ForegroundOpacity
    {
      get => (Opacity)Defaults[32];
      set => Defaults[32] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Color"/>
    /// </summary>
    [NotifyOnDefaultsChanged(33)]
    public Color E1BackgroundColor
    {
      get => (Color)Defaults[33];
      set => Defaults[33] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Opacity"/>
    /// </summary>
    [NotifyOnDefaultsChanged(34)]
    public Opacity E1BackgroundOpacity
    {
      get => (Opacity)Defaults[34];
      set => Defaults[34] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Color"/>
    /// </summary>
    [NotifyOnDefaultsChanged(35)]
    public Color E1WindowColor
    {
      get => (Color)Defaults[35];
      set => Defaults[35] = (byte)value;
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Opacity"/>
    /// </summary>
    [NotifyOnDefaultsChanged(36)]
    public Opacity E1WindowOpacity
    {
      get => (Opacity)Defaults[36];
      set => Defaults[36] = (byte)value;
    }

    /// <summary>
    /// Video used for overlay displays; one of <see cref="DecodeVid"/>
    /// </summary>
    [NotifyOnDefaultsChanged(37)]
    public DecodeVid E1DecodeVid
    {
      get => (DecodeVid)Defaults[37];
      set => Defaults[37] = (byte)value;
    }

    /// <summary>
    /// Configuration for the GPI Lift input; one of <see cref="LiftLines"/>
    /// </summary>
    [NotifyOnDefaultsChanged(38)]
    public LiftLines E1GPILift
    {
      get => (LiftLines)Defaults[38];
      set => Defaults[38] = (byte)value;
    }

    /// <summary>
    /// Configuration for the GPI Bypass input; one of <see cref="BypassSetting"/>
    /// </summary>
    [NotifyOnDefaultsChanged(39)]
    public BypassSetting E1GPIBypass
    {
      get => (BypassSetting)Defaults[39];
      set => Defaults[39] = (byte)value;
    }

    /// <summary>
    /// Configuration for the GPI Decoder input; one of <see cref="DecodeSelect"/>
    /// </summary>
    [NotifyOnDefaultsChanged(40)]
    public DecodeSelect E1GPIDecoder
    {
      get => (DecodeSelect)Defaults[40];
      set => Defaults[40] = (byte)value;
    }

    /// <summary>
    /// Configuration for the GPI Enable input; one of <see cref="EncoderPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(41)]
    public EncoderPort E1GPIPort
    {
      get => (EncoderPort)Defaults[41];
      set
      {
        var mode = E1GPIMode;
        if (value == EncoderPort.None && mode > EncoderMode.Passthrough)
        {
          mode = EncoderMode.Passthrough;
        }
        if (value != EncoderPort.None && mode < EncoderMode.Ready)
        {
          mode = EncoderMode.Ready;
        }

        // When the GPI port is assigned the value it already has, bytes 41–42 (GPI port and
        // mode) are first rewritten as 3 and 0.
        if (value == E1GPIPort && value != EncoderPort.None)
        {
          Defaults.Set(41, new byte[] { 3, 0 });
        }

        Defaults.Set(41, new byte[] { (byte)value, (byte)mode });
      }
    }

    /// <summary>
    /// Configuration for the GPI Enable input; one of <see cref="EncoderMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(42)]
    public EncoderMode E1GPIMode
    {
      get => (EncoderMode)Defaults[42];
      set
      {
        var port = E1GPIPort;
        if (value < EncoderMode.Ready)
        {
          port = EncoderPort.None;
        }
        else {
          // Any mode from Ready upward forces Port1, replacing whatever port was already set.
          port = EncoderPort.Port1;
        }

        Defaults.Set(41, new byte[] { (byte)port, (byte)value });
      }
    }

    /// <summary>
    /// Mode option for physical serial port 1; one of <see cref="EncoderUART"/>
    /// </summary>
    [NotifyOnDefaultsChanged(43)]
    public EncoderUART E1Port1
    {
      get => (EncoderUART)Defaults[43];
      set => Defaults[43] = (byte)value;
    }

    /// <summary>
    /// Mode option for physical serial port 1; one of <see cref="EncoderUART"/>
    /// </summary>
    [NotifyOnDefaultsChanged(44)]
    public EncoderUART E1Port2
    {
      get => (EncoderUART)Defaults[44];
      set => Defaults[44] = (byte)value;
    }

    /// <summary>
    /// Mode option for physical serial port 1; one of <see cref="EncoderUART"/>
    /// </summary>
    [NotifyOnDefaultsChanged(45)]
    public EncoderUART E1Port3
    {
      get => (EncoderUART)Defaults[45];
      set => Defaults[45] = (byte)value;
    }

    /// <summary>
    /// Encoder input priority selection; one of <see cref="EncoderPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(46)]
    public EncoderPort E1Priority
    {
      get => (EncoderPort)Defaults[46];
      set => Defaults[46] = (byte)value;
    }

    /// <summary>
    /// Audio multiplexing mode; one of <see cref="AudioMultiplexing"/>
    /// </summary>
    [NotifyOnDefaultsChanged(47)]
    public AudioMultiplexing AudioMultiplexing
    {
      get => (AudioMultiplexing)Defaults[47];
      set => Defaults[47] = (byte)value;
    }

    /// <summary>
    /// Audio volume adjustment multiplier
    /// </summary>
    [NotifyOnDefaultsChanged(48)]
    public int AudioVolume
    {
      get => Defaults[48];
      set => Defaults[48] = (byte)value;
    }

    /// <summary>
    /// Which audio channel to use for embedded audio processing; one of <see cref="EmbeddedAudioChannel"/>
    /// </summary>
    [NotifyOnDefaultsChanged(49)]
    public EmbeddedAudioChannel EmbeddedAudioChannel
    {
      get => (EmbeddedAudioChannel)Defaults[49];
      set => Defaults[49] = (byte)value;
    }

    /// <summary>
    /// Serial port 1 baud rate; one of <see cref="BaudRate"/>
    /// </summary>
    [NotifyOnDefaultsChanged(50)]
    public BaudRate Serial1Baud
    {
      get => (BaudRate)Defaults[50];
      set => Defaults[50] = (byte)value;
    }

    /// <summary>
    /// Serial port 2 baud rate; one of <see cref="BaudRate"/>
    /// </summary>
    [NotifyOnDefaultsChanged(51)]
    public BaudRate Serial2Baud
    {
      get => (BaudRate)Defaults[51];
      set => Defaults[51] = (byte)value;
    }

    #endregion

    #region Encoder 2

    /// <summary>
    /// Port to send Field 1 of the encoder; one of <see cref="EncoderPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(64)]
    public EncoderPort E2F1Port
    {
      get => (EncoderPort)Defaults[64];
      set
      {
        var mode = E2F1Mode;
        if (value == EncoderPort.None && mode > EncoderMode.Passthrough)
        {
          mode = EncoderMode.Passthrough;
        }
        if (value != EncoderPort.None && mode < EncoderMode.Ready)
        {
          mode = EncoderMode.Ready;
        }

        // Encoder 2 lives at offsets 64 and up, mirroring Encoder 1 at 0 and up; writes go
        // straight to the device.
        OnE2DefaultsSet(64, (byte)value, (byte)mode);
      }
    }

    /// <summary>
    /// Operating mode to send Field 1 of the encoder; one of <see cref="EncoderMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(65)]
    public EncoderMode E2F1Mode
    {
      get => (EncoderMode)Defaults[65];
      set
      {
        var port = E2F1Port;
        if (value < EncoderMode.Ready)
        {
          port = EncoderPort.None;
        }
        else if (E2F1Port == EncoderPort.None)
        {
          port = EncoderPort.Port1;
          if (E2F2Port == EncoderPort.Port1)
          {
            port = EncoderPort.Port2;
          }
        }

        OnE2DefaultsSet(64, (byte)port, (byte)value);
      }
    }

    /// <summary>
    /// Port to send Field 2 of the encoder; one of <see cref="EncoderPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(66)]
    public EncoderPort E2F2Port
    {
      get => (EncoderPort)Defaults[66];
      set
      {
        var mode = E2F2Mode;
        if (value == EncoderPort.None && mode > EncoderMode.Passthrough)
        {
          mode = EncoderMode.Passthrough;
        }
        if (value != EncoderPort.None && mode < EncoderMode.Ready)
        {
          mode = EncoderMode.Ready;
        }

        OnE2DefaultsSet(66, (byte)value, (byte)mode);
      }
    }

    /// <summary>
    /// Operating mode to send Field 2 of the encoder; one of <see cref="EncoderMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(67)]
    public EncoderMode E2F2Mode
    {
      get => (EncoderMode)Defaults[67];
      set
      {
        var port = E2F2Port;
        if (value < EncoderMode.Ready)
        {
          port = EncoderPort.None;
        }
        else if (E2F2Port == EncoderPort.None)
        {
          port = EncoderPort.Port1;
          if (E2F1Port == EncoderPort.Port1)
          {
            port = EncoderPort.Port2;
          }
        }

        OnE2DefaultsSet(66, (byte)port, (byte)value);
      }
    }

    /// <summary>
    /// Transcoder channel to transcode to; one of <see cref="TranscoderChannel"/>
    /// </summary>
    [NotifyOnDefaultsChanged(68)]
    public TranscoderChannel E2S1Channel
    {
      get => (TranscoderChannel)Defaults[68];
      set => OnE2DefaultSet(68, (byte)value);
    }

    /// <summary>
    /// Transcoder language to transcode to; one of <see cref="TranscoderLanguage"/>
    /// </summary>
    [NotifyOnDefaultsChanged(69)]
    public TranscoderLanguage E2S1Language
    {
      get => (TranscoderLanguage)Defaults[69];
      set => OnE2DefaultSet(69, (byte)value);
    }

    /// <summary>
    /// Transcoder channel to transcode to; one of <see cref="TranscoderChannel"/>
    /// </summary>
    [NotifyOnDefaultsChanged(70)]
    public TranscoderChannel E2S2Channel
    {
      get => (TranscoderChannel)Defaults[70];
      set => OnE2DefaultSet(70, (byte)value);
    }

    /// <summary>
    /// Transcoder language to transcode to; one of <see cref="TranscoderLanguage"/>
    /// </summary>
    [NotifyOnDefaultsChanged(71)]
    public TranscoderLanguage E2S2Language
    {
      get => (TranscoderLanguage)Defaults[71];
      set => OnE2DefaultSet(71, (byte)value);
    }

    /// <summary>
    /// Incoming caption selection; one of <see cref="IncomingCaption"/>
    /// </summary>
    [NotifyOnDefaultsChanged(72)]
    public IncomingCaption E2InCaption
    {
      get => (IncomingCaption)Defaults[72];
      set => OnE2DefaultSet(72, (byte)value);
    }

    /// <summary>
    /// Activity timer in minutes (1-60 range)
    /// </summary>
    [NotifyOnDefaultsChanged(73)]
    public int E2ActTimer
    {
      get => Defaults[73] + 1;
      set => OnE2DefaultSet(73, (byte)(value - 1));
    }

    /// <summary>
    /// Commands to ignore; one of <see cref="IgnoredCommands"/>
    /// </summary>
    [NotifyOnDefaultsChanged(74)]
    public IgnoredCommands E2IgnoredCommands
    {
      get => (IgnoredCommands)Defaults[74];
      set => OnE2DefaultSet(74, (byte)value);
    }

    /// <summary>
    /// Bypass mechanism; one of <see cref="BypassCommand"/>
    /// </summary>
    [NotifyOnDefaultsChanged(75)]
    public BypassCommand E2BypassCommand
    {
      get => (BypassCommand)Defaults[75];
      set => OnE2DefaultSet(75, (byte)value);
    }

    /// <summary>
    /// Ratings advisory system to use for V-Chip data embedded in
    /// <see cref="E2AvailableVChipFlags"/>; one of <see cref="VChipAdvisory"/>
    /// </summary>
    [NotifyOnDefaultsChanged(76, 77, 78)]
    public VChipAdvisory E2VChipAdvisory
    {
      get => (VChipAdvisory)Defaults[76];
      set
      {
        if (Defaults[76] != (byte)value)
        {
          var availableFlags = AvailableVChipFlagsForRating(value, 0);

          OnE2DefaultsSet(76, (byte)value, 0, (byte)(E2VChipFlag & availableFlags));
        }
      }
    }

    /// <summary>
    /// Rating from the <see cref="E2VChipAdvisory"/> system to embed in V-Chip data.
    /// </summary>
    [NotifyOnDefaultsChanged(76, 77, 78)]
    public int E2VChipRating
    {
      get => Defaults[77];
      set
      {
        if (Defaults[77] != (byte)value)
        {
          var availableFlags = AvailableVChipFlagsForRating(E2VChipAdvisory, value);

          OnE2DefaultsSet(77, (byte)value, (byte)(E2VChipFlag & availableFlags));
        }
      }
    }

    /// <summary>
    /// V-Chip flags to embed, as allowed by <see cref="E2VChipAdvisory"/>
    /// and <see cref="E2VChipRating"/>; <see cref="VChipFlag"/>
    /// </summary>
    [NotifyOnDefaultsChanged(76, 77, 78)]
    public VChipFlag E2VChipFlag
    {
      get => (VChipFlag)Defaults[78];
      set => OnE2DefaultSet(78, (byte)(value & E2AvailableVChipFlags));
    }

    /// <summary>
    /// Whether or not TSID is enabled
    /// </summary>
    [NotifyOnDefaultsChanged(79)]
    public bool E2TsidEnabled
    {
      get => Defaults[79] != 0;
      set => OnE2DefaultSet(79, (byte)(value ? 1 : 0));
    }

    /// <summary>
    /// TSID value to set into received packets if <see cref="E2TsidEnabled"/>
    /// is <code>true</code>
    /// </summary>
    [NotifyOnDefaultsChanged(80, 81)]
    public ushort E2Tsid {
      get => (ushort)(Defaults[80] | (Defaults[81] << 8));
      set => OnE2DefaultsSet(80, (byte)(value & 0xFF), (byte)(value >> 8));
    }

    [NotifyOnDefaultsChanged(82)]
    public int E2CdpInsertionLine
    {
      get => Defaults[82];
      set => OnE2DefaultSet(82, (byte)value);
    }

    /// <summary>
    /// Which field to insert generated <see cref="PacketType"/> packets into; one of <see cref="OtherFieldMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(83)]
    public OtherFieldMode E2OtherFieldMode
    {
      get => (OtherFieldMode)Defaults[83];
      set => OnE2DefaultSet(83, (byte)value);
    }

    /// <summary>
    /// Whether or not SD video should be uypsampled or converted to HD video; one of <see cref="SDEncodingMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(84)]
    public SDEncodingMode E2SDEncodingMode
    {
      get => (SDEncodingMode)Defaults[84];
      set => OnE2DefaultSet(84, (byte)value);
    }

    /// <summary>
    /// Whether or not CEA-608/CC1-4/TT1-4 caption data is generated from SCTE-104 captoin commands
    /// </summary>
    [NotifyOnDefaultsChanged(85)]
    public bool E2Cea608CaptionEnabled
    {
      get => Defaults[85] == 0;
      set => OnE2DefaultSet(85, (byte)(value ? 0 : 1));
    }

    /// <summary>
    /// Whether or not CEA-708/DTVCC service 1-4 caption data is generated from SCTE-104 captoin commands
    /// </summary>
    [NotifyOnDefaultsChanged(86)]
    public bool E2Cea708CaptionEnabled
    {
      get => Defaults[86] == 0;
      set => OnE2DefaultSet(86, (byte)(value ? 0 : 1));
    }

    /// <summary>
    /// Whether or not EIA-708 CDP descriptors are included with caption data
    /// </summary>
    [NotifyOnDefaultsChanged(87)]
    public bool E2CdpDescriptorEnabled
    {
      get => Defaults[87] == 0;
      set => OnE2DefaultSet(87, (byte)(value ? 0 : 1));
    }

    /// <summary>
    /// Decoder selection; one of <see cref="DecodeSelect"/>
    /// </summary>
    [NotifyOnDefaultsChanged(88)]
    public DecodeSelect E2DecodeSelect
    {
      get => (DecodeSelect)Defaults[88];
      set => OnE2DefaultSet(88, (byte)value);
    }

    /// <summary>
    /// Caption data decoder selection; one of <see cref="DecodeOutputCC"/>
    /// </summary>
    [NotifyOnDefaultsChanged(89)]
    public DecodeOutputCC E2DecodeOutputCC
    {
      get => (DecodeOutputCC)Defaults[89];
      set => OnE2DefaultSet(89, (byte)value);
    }

    /// <summary>
    /// Whether the decoder should attempt to recover (i.e., skip over) data that contains errors; one of <see cref="RecoveryMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(90)]
    public RecoveryMode E2RecoveryMode
    {
      get => (RecoveryMode)Defaults[90];
      set => OnE2DefaultSet(90, (byte)value);
    }

    /// <summary>
    /// Whether the decoder should recover the data from Field1 or Field2 (if <see cref="E2RecoveryMode"/> is <see cref="RecoveryMode.Recovery"/>); one of <see cref="RecoveryPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(91)]
    public RecoveryPort E2RecoveryPort
    {
      get => (RecoveryPort)Defaults[91];
      set => OnE2DefaultSet(91, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="FontItalics"/>
    /// </summary>
    [NotifyOnDefaultsChanged(92)]
    public FontItalics E2FontItalics
    {
      get => (FontItalics)Defaults[92];
      set => OnE2DefaultSet(92, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="FontUnderline"/>
    /// </summary>
    [NotifyOnDefaultsChanged(93)]
    public FontUnderline E2FontUnderline
    {
      get => (FontUnderline)Defaults[93];
      set => OnE2DefaultSet(93, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="FontBold"/>
    /// </summary>
    [NotifyOnDefaultsChanged(94)]
    public FontBold E2FontBold
    {
      get => (FontBold)Defaults[94];
      set => OnE2DefaultSet(94, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Color"/>
    /// </summary>
    [NotifyOnDefaultsChanged(95)]
    public Color E2ForegroundColor
    {
      get => (Color)Defaults[95];
      set => OnE2DefaultSet(95, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Opacity"/>
    /// </summary>
    [NotifyOnDefaultsChanged(96)]
    public Opacity E2ForegroundOpacity
    {
      get => (Opacity)Defaults[96];
      set => OnE2DefaultSet(96, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Color"/>
    /// </summary>
    [NotifyOnDefaultsChanged(97)]
    public Color E2BackgroundColor
    {
      get => (Color)Defaults[97];
      set => OnE2DefaultSet(97, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Opacity"/>
    /// </summary>
    [NotifyOnDefaultsChanged(98)]
    public Opacity E2BackgroundOpacity
    {
      get => (Opacity)Defaults[98];
      set => OnE2DefaultSet(98, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Color"/>
    /// </summary>
    [NotifyOnDefaultsChanged(99)]
    public Color E2WindowColor
    {
      get => (Color)Defaults[99];
      set => OnE2DefaultSet(99, (byte)value);
    }

    /// <summary>
    /// Caption data font style; one of <see cref="Opacity"/>
    /// </summary>
    [NotifyOnDefaultsChanged(100)]
    public Opacity E2WindowOpacity
    {
      get => (Opacity)Defaults[100];
      set => OnE2DefaultSet(100, (byte)value);
    }

    /// <summary>
    /// Video used for overlay displays; one of <see cref="DecodeVid"/>
    /// </summary>
    [NotifyOnDefaultsChanged(101)]
    public DecodeVid E2DecodeVid
    {
      get => (DecodeVid)Defaults[101];
      set => OnE2DefaultSet(101, (byte)value);
    }

    /// <summary>
    /// Configuration for the GPI Lift input; one of <see cref="LiftLines"/>
    /// </summary>
    [NotifyOnDefaultsChanged(102)]
    public LiftLines E2GPILift
    {
      get => (LiftLines)Defaults[102];
      set => OnE2DefaultSet(102, (byte)value);
    }

    /// <summary>
    /// Configuration for the GPI Bypass input; one of <see cref="BypassSetting"/>
    /// </summary>
    [NotifyOnDefaultsChanged(103)]
    public BypassSetting E2GPIBypass
    {
      get => (BypassSetting)Defaults[103];
      set => OnE2DefaultSet(103, (byte)value);
    }

    /// <summary>
    /// Configuration for the GPI Decoder input; one of <see cref="DecodeSelect"/>
    /// </summary>
    [NotifyOnDefaultsChanged(104)]
    public DecodeSelect E2GPIDecoder
    {
      get => (DecodeSelect)Defaults[104];
      set => OnE2DefaultSet(104, (byte)value);
    }

    /// <summary>
    /// Configuration for the GPI Enable input; one of <see cref="EncoderPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(105)]
    public EncoderPort E2GPIPort
    {
      get => (EncoderPort)Defaults[105];
      set
      {
        var mode = E2GPIMode;
        if (value == EncoderPort.None && mode > EncoderMode.Passthrough)
        {
          mode = EncoderMode.Passthrough;
        }
        if (value != EncoderPort.None && mode < EncoderMode.Ready)
        {
          mode = EncoderMode.Ready;
        }

        // Same as Encoder 1, except the 3,0 pair is written at offset 105, which the second write
        // below then overwrites.
        if (value == E2GPIPort && value != EncoderPort.None)
        {
          OnE2DefaultsSet(105, 3, 0);
        }

        OnE2DefaultsSet(105, (byte)value, (byte)mode);
      }
    }

    /// <summary>
    /// Configuration for the GPI Enable input; one of <see cref="EncoderMode"/>
    /// </summary>
    [NotifyOnDefaultsChanged(106)]
    public EncoderMode E2GPIMode
    {
      get => (EncoderMode)Defaults[106];
      set
      {
        var port = E2GPIPort;
        if (value < EncoderMode.Ready)
        {
          port = EncoderPort.None;
        }
        else
        {
          port = EncoderPort.Port1;
        }

        OnE2DefaultsSet(105, (byte)port, (byte)value);
      }
    }

    /// <summary>
    /// Mode option for physical serial port 1; one of <see cref="EncoderUART"/>
    /// </summary>
    [NotifyOnDefaultsChanged(107)]
    public EncoderUART E2Port1
    {
      get => (EncoderUART)Defaults[107];
      set => OnE2DefaultSet(107, (byte)value);
    }

    /// <summary>
    /// Mode option for physical serial port 1; one of <see cref="EncoderUART"/>
    /// </summary>
    [NotifyOnDefaultsChanged(108)]
    public EncoderUART E2Port2
    {
      get => (EncoderUART)Defaults[108];
      set => OnE2DefaultSet(108, (byte)value);
    }

    /// <summary>
    /// Mode option for physical serial port 1; one of <see cref="EncoderUART"/>
    /// </summary>
    [NotifyOnDefaultsChanged(109)]
    public EncoderUART E2Port3
    {
      get => (EncoderUART)Defaults[109];
      set => OnE2DefaultSet(109, (byte)value);
    }

    /// <summary>
    /// Encoder input priority selection; one of <see cref="EncoderPort"/>
    /// </summary>
    [NotifyOnDefaultsChanged(110)]
    public EncoderPort E2Priority
    {
      get => (EncoderPort)Defaults[110];
      set => OnE2DefaultSet(110, (byte)value);
    }

    #endregion
    #region Encoder 1

    private static readonly string[] disabledRatingNames = { "None" };
    private static readonly string[] mpaRatingNames = { "NA", "G", "PG", "PG-13", "R", "NC-17", "X", "NR" };
    private static readonly string[] ustvRatingNames = { "None", "TV-Y", "TV-Y7", "TV-G", "TV-PG", "TV-14", "TV-MA" };
    private static readonly string[] canadianEnglishRatingNames = { "E", "C", "C8p", "G", "PG", "14p", "18p" };
    private static readonly string[] canadianFrenchRatingNames = { "E", "G", "8ans", "13ans", "16ans", "18ans" };

    private static IList<string> VChipRatingString(VChipAdvisory advisory)
    {
      return advisory switch
      {
        VChipAdvisory.Disabled => disabledRatingNames,
        VChipAdvisory.Mpa => mpaRatingNames,
        VChipAdvisory.Ustv => ustvRatingNames,
        VChipAdvisory.CanadianEnglish => canadianEnglishRatingNames,
        VChipAdvisory.CanadianFrench => canadianFrenchRatingNames,
        _ => Array.Empty<string>(),
      };
    }

    [NotifyOnDefaultsChanged(12)]
    public IList<string> E1VChipRatingNames => VChipRatingString(E1VChipAdvisory);

    [NotifyOnDefaultsChanged(12, 13)]
    public VChipFlag E1AvailableVChipFlags => AvailableVChipFlagsForRating(E1VChipAdvisory, E1VChipRating);

    private static VChipFlag AvailableVChipFlagsForRating(VChipAdvisory advisory, int rating)
    {
      // Only US TV ratings 2, 4, 5 and 6 allow any flags.
      if (advisory == VChipAdvisory.Ustv)
      {
        switch (rating)
        {
          case 2:
            return VChipFlag.V;

          case 4:
            return VChipFlag.V | VChipFlag.S | VChipFlag.L | VChipFlag.D;

          case 5:
            return VChipFlag.V | VChipFlag.S | VChipFlag.L | VChipFlag.D;

          case 6:
            return VChipFlag.V | VChipFlag.S | VChipFlag.L;
        }
      }

      // Every other advisory or rating allows no flags, so setting flags there clears them.
      return (VChipFlag)0;
    }

    #endregion

    #region Encoder 2

    [NotifyOnDefaultsChanged(76)]
    public IList<string> E2VChipRatingNames => VChipRatingString(E2VChipAdvisory);

    [NotifyOnDefaultsChanged(76, 77)]
    public VChipFlag E2AvailableVChipFlags => AvailableVChipFlagsForRating(E2VChipAdvisory, E2VChipRating);

    #endregion Encoder 2

    /// <summary>
    /// Instructs the device to load factory-defined values to be use for <see cref="Defaults"/>
    /// and <see cref="Networking"/>, but not save those values to persistent storage; to save the values
    /// to persistent storage, use <see cref="SaveUserDefaultsAsync"/>.
    /// </summary>
    /// <param name="cancellationToken">Used to abort the operation; optional</param>
    /// <param name="Enc1">
    /// <code>true</code> to load defaults for Encoder #1; <code>false</code> to load for Encoder #2.
    /// </param>
    public async Task LoadFactoryDefaultsAsync(CancellationToken cancellationToken, bool Enc1)
    {
      // Completes on the next Defaults notify from any source, not necessarily the reply to this
      // command.
      var signal = new TaskCompletionSource();
      void callback(object sender, EventArgs e) => signal.TrySetResult();
      // Registered before the send, so cancellation also ends a wait for a reply that never comes.
      using var registration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));

      DefaultsChanged += callback;
      try
      {
        await RunningDevicePort.SendLoadFactoryDefaultsAsync(Enc1, cancellationToken);
        await signal.Task;
      }
      finally
      {
        DefaultsChanged -= callback;
      }
    }

    /// <summary>
    /// Instructs the device to load saved User values into <see cref="Defaults"/> and
    /// <see cref="Networking"/>
    /// </summary>
    /// <param name="cancellationToken">Used to abort the operation; optional</param>
    /// <param name="Enc1">
    /// <code>true</code> to load defaults for Encoder #1; <code>false</code> to load for Encoder #2.
    /// </param>
    public async Task LoadUserDefaultsAsync(CancellationToken cancellationToken, bool Enc1)
    {
      var signal = new TaskCompletionSource();
      void callback(object sender, EventArgs e) => signal.TrySetResult();
      using var registration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));

      DefaultsChanged += callback;
      try
      {
        await RunningDevicePort.SendLoadUserDefaultsAsync(Enc1, cancellationToken);
        await signal.Task;
      }
      finally
      {
        DefaultsChanged -= callback;
      }
    }

    /// <summary>
    /// Instructs the device to save User values from <see cref="Defaults"/>
    /// and <see cref="Networking"/> for future use
    /// </summary>
    /// <param name="cancellationToken">Used to abort the operation; optional</param>
    /// <param name="Enc1">
    /// <code>true</code> to save defaults for Encoder #1; <code>false</code> to save for Encoder #2.
    /// </param>
    public async Task SaveUserDefaultsAsync(CancellationToken cancellationToken, bool Enc1)
    {
      var signal = new TaskCompletionSource();
      void callback(object sender, EventArgs e) => signal.TrySetResult();
      using var registration = cancellationToken.Register(() => signal.TrySetCanceled(cancellationToken));

      DefaultsChanged += callback;
      try
      {
        await RunningDevicePort.SendSaveUserDefaultsAsync(Enc1, cancellationToken);
        await signal.Task;
      }
      finally
      {
        DefaultsChanged -= callback;
      }
    }
  }
}
