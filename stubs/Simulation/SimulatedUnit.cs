// The simulated captioning unit (a device stand-in): the unit's firmware as seen over its USB
// serial ports. No unit is attached on this machine; this one keeps the register blocks, answers
// the link protocol and re-enumerates into and out of its bootloader. Its video input is fixed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Simulation
{
  public sealed class SimulatedUnit
  {
    /// <summary>
    /// Comma-separated 12-hex-digit serial numbers of the units attached at start.
    /// </summary>
    public const string UnitsVariable = "GEM_SIMULATED_UNITS";

    // USB identity: one product id for the app (management port MI_00, serial ports MI_02 and
    // MI_04) and one for the bootloader.
    private const string VID = "1209";
    private const string APP_PID = "C0A1";
    private const string BOOTLOADER_PID = "C0A2";
    private const string INTERFACE_CLASS = "{86E0D1E0-8089-11D0-9CE4-08003E301F73}";

    // Frame: 16-bit little-endian length, then the packet; byte 0 of the packet is its type.
    private const byte NOTIFY = 0x01, DFU_NOTIFY = 0x02;
    private const byte RESET = 0x10, GET_VERSION = 0x11, GET_DEFAULTS = 0x12, GET_NETWORKING = 0x13,
      SET_DEFAULTS = 0x14, SET_NETWORKING = 0x15, LOAD_FACTORY = 0x16, LOAD_USER = 0x17, SAVE_USER = 0x18,
      ACQUIRE_NETWORK = 0x19, APPLY_NETWORK = 0x1A, RESET_NETWORK = 0x1B, SET_CAPTION1_TEST = 0x1C,
      SET_CAPTION2_TEST = 0x1D, ENTER_DFU = 0x1E, FPGA_RESET = 0x1F, EXIT_DFU = 0x20, WRITE_IMAGE = 0x21;
    private const ushort ID_ANNUNCIATORS = 0x0001, ID_VERSION = 0x0002, ID_NETWORKING = 0x0003, ID_DEFAULTS = 0x0100;

    private const int ENCODER_LENGTH = 64;
    private const uint APP_BASE_ADDRESS = 0x0200_0000;
    private const string VERSION = "{\"app\":\"2.4.1\",\"bootloader\":\"1.3.0\",\"fpga\":\"5.2\"}";

    // Locked, HD standard, format 12 (1080p 59.94 Hz)
    private const byte VIDEO = 0x80 | (1 << 5) | 12;

    private static readonly object sync = new object();
    private static readonly List<SimulatedPort> presentPorts = new List<SimulatedPort>();
    private static event Action<SimulatedPort> PortAdded;
    private static event Action<SimulatedPort> PortRemoved;
    private static int nextComPort = 3;

    private readonly byte[] defaults = new byte[2 * ENCODER_LENGTH];
    private readonly byte[] userDefaults;
    private readonly byte[] networking;
    private readonly byte[] savedNetworking;
    private readonly byte[] annunciators = new byte[11];
    private readonly SimulatedPort[] appPorts;
    private readonly SimulatedPort bootloaderPort;
    private bool attached;

    static SimulatedUnit()
    {
      var serials = Environment.GetEnvironmentVariable(UnitsVariable) ?? "";
      foreach (var serial in serials.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
      {
        Attach(serial);
      }
    }

    private SimulatedUnit(string serialNumber)
    {
      SerialNumber = serialNumber.ToUpperInvariant();
      ImageFolder = Path.Combine(Path.GetTempPath(), "gem-simulated-units", SerialNumber);

      var factory = FactoryEncoderDefaults();
      factory.CopyTo(defaults, 0);
      factory.CopyTo(defaults, ENCODER_LENGTH);
      userDefaults = (byte[])defaults.Clone();
      // A locally administered MAC made of the serial number; 192.0.2.10/24 via 192.0.2.1
      // (a documentation range), ports 5000 and 5001, DHCP on.
      var serial = Convert.FromHexString(SerialNumber);
      networking = new byte[]
      {
        0x02, serial[1], serial[2], serial[3], serial[4], serial[5],
        192, 0, 2, 10, 24, 192, 0, 2, 1, 0x88, 0x13, 0x89, 0x13, 1
      };
      savedNetworking = (byte[])networking.Clone();
      annunciators[0] = 0b11;            // USB 1 and 2 active
      annunciators[3] = 0b11 << 4;       // power supplies 1 and 2
      annunciators[4] = VIDEO;
      annunciators[7] = VIDEO;
      UpdateFieldAnnunciators();

      appPorts = new[]
      {
        NewPort($@"\\?\USB#VID_{VID}&PID_{APP_PID}&MI_00#{SerialNumber}#{INTERFACE_CLASS}", ServeManagement),
        NewPort($@"\\?\USB#VID_{VID}&PID_{APP_PID}&MI_02#{SerialNumber}#{INTERFACE_CLASS}", null),
        NewPort($@"\\?\USB#VID_{VID}&PID_{APP_PID}&MI_04#{SerialNumber}#{INTERFACE_CLASS}", null)
      };
      bootloaderPort = NewPort($@"\\?\USB#VID_{VID}&PID_{BOOTLOADER_PID}#{SerialNumber}#{INTERFACE_CLASS}", ServeBootloader);
    }

    public string SerialNumber { get; }

    /// <summary>
    /// Where each downloaded image is written, as app.bin and fpga.bin.
    /// </summary>
    public string ImageFolder { get; }

    public bool InBootloader { get; private set; }

    public byte[] Defaults => Copy(defaults);

    public byte[] Networking => Copy(networking);

    public byte[] Annunciators => Copy(annunciators);

    /// <summary>
    /// Plugs a new unit in, running its app.
    /// </summary>
    public static SimulatedUnit Attach(string serialNumber)
    {
      var unit = new SimulatedUnit(serialNumber);
      unit.attached = true;
      unit.Show(unit.appPorts);
      return unit;
    }

    /// <summary>
    /// Unplugs the unit: all its ports leave.
    /// </summary>
    public void Detach()
    {
      attached = false;
      Hide(appPorts.Append(bootloaderPort));
    }

    /// <summary>
    /// Sends a packet as it stands to every open management connection.
    /// </summary>
    public void Send(byte[] packet)
    {
      foreach (var connection in appPorts[0].Connections)
      {
        Write(connection, packet);
      }
    }

    internal static SimulatedPort FindPresentPort(string id)
    {
      lock (sync)
      {
        return presentPorts.FirstOrDefault(p => p.Id == id);
      }
    }

    internal static IReadOnlyList<SimulatedPort> Watch(Action<SimulatedPort> added, Action<SimulatedPort> removed)
    {
      lock (sync)
      {
        PortAdded += added;
        PortRemoved += removed;
        return presentPorts.ToArray();
      }
    }

    private static SimulatedPort NewPort(string id, Func<SimulatedPort.Connection, Task> serve)
    {
      lock (sync)
      {
        return new SimulatedPort(id, $"COM{nextComPort++}", serve);
      }
    }

    private void Show(IEnumerable<SimulatedPort> ports)
    {
      lock (sync)
      {
        foreach (var port in ports)
        {
          port.Appear();
          presentPorts.Add(port);
          PortAdded?.Invoke(port);
        }
      }
    }

    private static void Hide(IEnumerable<SimulatedPort> ports)
    {
      lock (sync)
      {
        foreach (var port in ports.Where(presentPorts.Remove).ToArray())
        {
          port.Remove();
          PortRemoved?.Invoke(port);
        }
      }
    }

    private static byte[] FactoryEncoderDefaults()
    {
      var encoder = new byte[ENCODER_LENGTH];
      encoder[0] = 3;            // field 1: no connection, passthrough
      encoder[2] = 3;            // field 2: no connection, passthrough
      encoder[9] = 4;            // activity timer 5 s
      encoder[41] = 3;           // GPI enable: no connection
      encoder[43] = 0;           // connections 1-3: USB 1, USB 2, Serial 1
      encoder[44] = 1;
      encoder[45] = 2;
      encoder[46] = 3;           // no priority connection
      encoder[48] = 4;           // audio volume
      encoder[50] = 3;           // 9600 baud
      encoder[51] = 3;
      return encoder;
    }

    private byte[] Copy(byte[] block)
    {
      lock (this)
      {
        return (byte[])block.Clone();
      }
    }

    /// <summary>
    /// Field bytes 5, 6, 8 and 9: the field's mode in bits 0-2 and the physical port of its
    /// connection in bits 3-5 (6 when the field has no connection and passes through).
    /// </summary>
    private void UpdateFieldAnnunciators()
    {
      byte Field(int encoder, int field)
      {
        var offset = encoder * ENCODER_LENGTH;
        var connection = defaults[offset + 2 * field];
        return connection > 2
          ? (byte)(6 << 3)
          : (byte)((defaults[offset + 2 * field + 1] & 7) | ((defaults[offset + 43 + connection] & 7) << 3));
      }

      annunciators[5] = Field(0, 0);
      annunciators[6] = Field(0, 1);
      annunciators[8] = Field(1, 0);
      annunciators[9] = Field(1, 1);
    }

    private static byte[] Notify(ushort id, byte[] data) =>
      new byte[] { NOTIFY, (byte)id, (byte)(id >> 8) }.Concat(data).ToArray();

    private static void Write(SimulatedPort.Connection connection, byte[] packet)
    {
      try
      {
        var frame = new byte[2 + packet.Length];
        frame[0] = (byte)packet.Length;
        frame[1] = (byte)(packet.Length >> 8);
        packet.CopyTo(frame, 2);
        connection.FromUnit.Write(frame, 0, frame.Length);
      }
      catch (IOException)
      {
        // The connection closed meanwhile.
      }
    }

    private static async Task<byte[]> ReadPacket(Stream stream)
    {
      var header = new byte[2];
      await stream.ReadExactlyAsync(header);
      var packet = new byte[header[0] | (header[1] << 8)];
      await stream.ReadExactlyAsync(packet);
      return packet;
    }

    private async Task ServeManagement(SimulatedPort.Connection connection)
    {
      try
      {
        while (true)
        {
          var packet = await ReadPacket(connection.ToUnit);
          if (packet.Length > 0)
          {
            HandleAppPacket(packet);
          }
        }
      }
      catch (IOException)
      {
        // The port left or the host closed it.
      }
    }

    private void HandleAppPacket(byte[] packet)
    {
      var encoderOffset = packet.Length > 1 && packet[1] == 0 ? ENCODER_LENGTH : 0;
      lock (this)
      {
        switch (packet[0])
        {
          case RESET:
            Send(Notify(ID_ANNUNCIATORS, annunciators));
            break;

          case GET_VERSION:
            Send(Notify(ID_VERSION, Encoding.UTF8.GetBytes(VERSION)));
            break;

          case GET_DEFAULTS:
            Send(Notify(ID_DEFAULTS, defaults));
            break;

          case GET_NETWORKING:
            Send(Notify(ID_NETWORKING, networking));
            break;

          case SET_DEFAULTS:
            packet.AsSpan(2).CopyTo(defaults.AsSpan(packet[1]));
            SendFieldAnnunciators();
            break;

          case SET_NETWORKING:
            packet.AsSpan(2).CopyTo(networking.AsSpan(packet[1]));
            break;

          case LOAD_FACTORY:
            FactoryEncoderDefaults().CopyTo(defaults, encoderOffset);
            SendDefaultsChanged();
            break;

          case LOAD_USER:
            Array.Copy(userDefaults, encoderOffset, defaults, encoderOffset, ENCODER_LENGTH);
            SendDefaultsChanged();
            break;

          case SAVE_USER:
            Array.Copy(defaults, encoderOffset, userDefaults, encoderOffset, ENCODER_LENGTH);
            networking.CopyTo(savedNetworking, 0);
            Send(Notify(ID_DEFAULTS, defaults));
            break;

          case ACQUIRE_NETWORK:
            savedNetworking.CopyTo(networking, 0);
            Send(Notify(ID_NETWORKING, networking));
            break;

          case APPLY_NETWORK:
          case RESET_NETWORK:
            Send(Notify(ID_NETWORKING, networking));
            break;

          case SET_CAPTION1_TEST:
          case SET_CAPTION2_TEST:
            var index = packet[0] == SET_CAPTION1_TEST ? 2 : 3;
            annunciators[index] = (byte)(packet[1] != 0 ? annunciators[index] | 1 << 3 : annunciators[index] & ~(1 << 3));
            Send(Notify(ID_ANNUNCIATORS, annunciators));
            break;

          case ENTER_DFU:
            _ = Reenumerate(true);
            break;
        }
      }
    }

    private void SendDefaultsChanged()
    {
      Send(Notify(ID_DEFAULTS, defaults));
      SendFieldAnnunciators();
    }

    private void SendFieldAnnunciators()
    {
      UpdateFieldAnnunciators();
      Send(Notify(ID_ANNUNCIATORS, annunciators));
    }

    /// <summary>
    /// The unit restarts into its bootloader (or back into its app): the old ports leave, and
    /// after a moment the new ones appear, as on USB.
    /// </summary>
    private async Task Reenumerate(bool toBootloader)
    {
      await Task.Delay(50);
      Hide(toBootloader ? appPorts : new[] { bootloaderPort });
      await Task.Delay(200);
      InBootloader = toBootloader;
      if (attached)
      {
        Show(toBootloader ? new[] { bootloaderPort } : appPorts);
      }
    }

    private async Task ServeBootloader(SimulatedPort.Connection connection)
    {
      try
      {
        while (true)
        {
          var packet = await ReadPacket(connection.ToUnit);
          if (packet.Length == 0)
          {
            continue;
          }

          var reply = new List<byte> { DFU_NOTIFY, packet[0] };
          switch (packet[0])
          {
            case GET_VERSION:
              reply.AddRange(Encoding.UTF8.GetBytes(VERSION));
              break;

            case EXIT_DFU:
              reply.Add(0);
              _ = Reenumerate(false);
              break;

            case FPGA_RESET:
              reply.Add(0);
              break;

            case WRITE_IMAGE when packet.Length >= 5:
              WriteImage(BitConverter.ToUInt32(packet, 1), packet.AsSpan(5));
              reply.Add(0);
              break;

            default:
              reply.Add(1);
              break;
          }
          Write(connection, reply.ToArray());
        }
      }
      catch (IOException)
      {
        // The port left or the host closed it.
      }
    }

    /// <summary>
    /// Writes a block of an image; a block at the start of an image begins a new file.
    /// </summary>
    private void WriteImage(uint address, ReadOnlySpan<byte> data)
    {
      var (name, offset) = address >= APP_BASE_ADDRESS ? ("app.bin", address - APP_BASE_ADDRESS) : ("fpga.bin", address);
      Directory.CreateDirectory(ImageFolder);
      using var file = new FileStream(Path.Combine(ImageFolder, name), offset == 0 ? FileMode.Create : FileMode.OpenOrCreate);
      file.Position = offset;
      file.Write(data);
    }
  }
}
