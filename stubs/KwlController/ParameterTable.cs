// Stand-in fuer die Parametertabelle eines KWL-Steuergeraets (DRATELIO KWL), das es hier nicht gibt.
//
// API fuer die Protokoll-Front-ends (USB, CAN, Ethernet, HESP, serieller Bus, Entangled), Namespace KwlStandIn:
//   StandInParameter: Id, Type (Geraetecodes 1 uint8, 2 int8, 3 uint16, 4 int16, 5 uint32, 6 int32, 7 bool,
//     8 float32, 11 string), Count, Values (object[], CLR-typisiert: byte, sbyte, ushort, short, uint, int, bool,
//     float, string). Dazu die Listendaten (Name, Description, Format, Access, Group, Min/Max/Default),
//     Application/Bootloader (in welcher Betriebsart vorhanden), Writable und OnWrite (Befehlsverhalten).
//     static int TypeSize(byte type): Bytes je Wert auf dem Draht (string: 1).
//     static void WriteValue(BinaryWriter, object) / object ReadValue(BinaryReader, byte type): ein Zahlenwert auf dem Draht.
//   ParameterTable:
//     object Sync                          - alle Zugriffe sperren darauf; Front-ends duerfen es fuer
//                                            zusammenhaengende Zugriffe selbst sperren (Monitor ist reentrant).
//     StandInParameter Find(ushort id)     - null, wenn das Geraet den Parameter in der aktuellen Betriebsart
//                                            nicht hat oder gerade neu startet (offline).
//     object Read(ushort id, ushort subId) - Wert mit Index subId (bei Strings: der subId-te String);
//                                            null bei unbekannt / ausserhalb.
//     bool Write(ushort id, ushort subId, object value)
//                                          - wandelt in den Typ des Parameters, speichert und fuehrt das
//                                            Befehlsverhalten aus (OnWrite); false bei unbekannt / ausserhalb /
//                                            nicht schreibbar / nicht wandelbar.
//     ushort ReadWrite(p, subId, count, read, write, MemoryStream data)
//                                          - Werte eines Zahlen-Parameters ab subId lesen in / schreiben aus data.
//     void Add(StandInParameter p)         - fuer Front-ends mit eigenen Parametern (z.B. HESP-Tunnel 3500/3501);
//                                            ersetzt einen vorhandenen mit gleicher Id.
//     bool Bootloader, bool Online         - Betriebsart und Erreichbarkeit; gesetzt vom Controller.
//   Controller (Controller.cs): new Controller { ... }.Start() (gibt sich selbst zurueck) / Stop(); Table;
//     Bootloader (Betriebsart), Online, Reboot(bool bootloader) (sofort offline, nach RebootMs in der Betriebsart
//     zurueck), Generation (Zaehler der Neustarts), Serial, ProductId, HardwareVersion, Flash, Files.
//     Front-ends: eine Klasse mit oeffentlichem parameterlosen Konstruktor, die IFrontEnd implementiert
//     (void Start(Controller c); void Stop();), wird von Controller.Start gefunden und gestartet; danach
//     schaltet Controller.Start das Geraet ein (Listen 50-58/62-65 enthalten dann auch per Add angelegte Parameter).
using System;
using System.Collections.Generic;
using System.IO;

namespace KwlStandIn
{
    /// <summary>
    /// Ein Parameter des Stand-in-Geraets.
    /// </summary>
    public class StandInParameter
    {
        public ushort Id;
        public byte Type;
        public ushort Count;
        public object[] Values;
        public string Name;
        public string Description;
        public string Format = "{0}";
        public ushort Access = 255;
        public ushort Group;
        public float Min;
        public float Max;
        public float Default;
        public bool Application = true;
        public bool Bootloader;
        public bool Writable = true;
        /// <summary>
        /// Befehlsverhalten nach dem Speichern eines Werts (Parameter, SubID); laeuft unter ParameterTable.Sync.
        /// </summary>
        public Action<StandInParameter, ushort> OnWrite;

        public StandInParameter(ushort id, byte type, ushort count, string name)
        {
            Id = id;
            Type = type;
            Count = count;
            Name = name;
            Description = name;
            Values = new object[count];
            for (int i = 0; i < count; i++)
                Values[i] = ParameterTable.Convert(type, type == 11 ? (object)"" : 0);
        }

        public static int TypeSize(byte type)
        {
            switch (type)
            {
                case 3:
                case 4:
                    return 2;
                case 5:
                case 6:
                case 8:
                    return 4;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Schreibt einen Zahlenwert in seiner Form auf dem Draht (little-endian, bool 1 Byte).
        /// </summary>
        public static void WriteValue(BinaryWriter writer, object value)
        {
            if (value is byte) writer.Write((byte)value);
            else if (value is sbyte) writer.Write((sbyte)value);
            else if (value is ushort) writer.Write((ushort)value);
            else if (value is short) writer.Write((short)value);
            else if (value is uint) writer.Write((uint)value);
            else if (value is int) writer.Write((int)value);
            else if (value is bool) writer.Write((bool)value);
            else if (value is float) writer.Write((float)value);
        }

        /// <summary>
        /// Liest einen Zahlenwert des Geraetecodes type (1-7; alle anderen: float32).
        /// </summary>
        public static object ReadValue(BinaryReader reader, byte type)
        {
            switch (type)
            {
                case 1: return reader.ReadByte();
                case 2: return reader.ReadSByte();
                case 3: return reader.ReadUInt16();
                case 4: return reader.ReadInt16();
                case 5: return reader.ReadUInt32();
                case 6: return reader.ReadInt32();
                case 7: return reader.ReadBoolean();
                default: return reader.ReadSingle();
            }
        }
    }

    /// <summary>
    /// Die Parametertabelle des Stand-in-Geraets, gemeinsam fuer alle Protokolle.
    /// </summary>
    public class ParameterTable
    {
        public readonly object Sync = new object();
        public bool Bootloader;
        public bool Online = true;
        Dictionary<ushort, StandInParameter> parameters = new Dictionary<ushort, StandInParameter>();

        public StandInParameter Find(ushort id)
        {
            lock (Sync)
            {
                StandInParameter p;
                if (!Online || !parameters.TryGetValue(id, out p)) return null;
                if (Bootloader ? !p.Bootloader : !p.Application) return null;
                return p;
            }
        }

        public object Read(ushort id, ushort subId)
        {
            lock (Sync)
            {
                StandInParameter p = Find(id);
                if (p == null || subId >= p.Count) return null;
                return p.Values[subId];
            }
        }

        public bool Write(ushort id, ushort subId, object value)
        {
            lock (Sync)
            {
                StandInParameter p = Find(id);
                if (p == null || subId >= p.Count || !p.Writable) return false;
                object v;
                try
                {
                    v = Convert(p.Type, value);
                }
                catch (Exception)
                {
                    return false;
                }
                p.Values[subId] = v;
                if (p.OnWrite != null) p.OnWrite(p, subId);
                return true;
            }
        }

        /// <summary>
        /// Zugriff der Parameterprotokolle auf die Werte eines Zahlen-Parameters ab subId, so viele, wie in data passen
        /// (hoechstens count, wenn count > 0): read schreibt sie in data, write speichert sie aus data.
        /// Gibt die Anzahl dieser Werte zurueck (auch wenn weder read noch write).
        /// </summary>
        public ushort ReadWrite(StandInParameter p, ushort subId, ushort count, bool read, bool write, MemoryStream data)
        {
            lock (Sync)
            {
                int n = Math.Min((int)data.Length / StandInParameter.TypeSize(p.Type), p.Count - subId);
                if (count > 0) n = Math.Min(n, count);
                if (n < 0) n = 0;
                BinaryWriter writer = new BinaryWriter(data);
                BinaryReader reader = new BinaryReader(data);
                for (int i = 0; i < n; i++)
                {
                    if (read)
                        StandInParameter.WriteValue(writer, p.Values[subId + i]);
                    else if (write)
                        Write(p.Id, (ushort)(subId + i), StandInParameter.ReadValue(reader, p.Type));
                }
                return (ushort)n;
            }
        }

        public void Add(StandInParameter p)
        {
            lock (Sync)
            {
                parameters[p.Id] = p;
            }
        }

        /// <summary>
        /// Alle Parameter, unabhaengig von der Betriebsart (fuer die Listen 50-58).
        /// </summary>
        internal List<StandInParameter> All()
        {
            lock (Sync)
            {
                List<StandInParameter> list = new List<StandInParameter>(parameters.Values);
                list.Sort((a, b) => a.Id.CompareTo(b.Id));
                return list;
            }
        }

        /// <summary>
        /// Wandelt einen Wert in den CLR-Typ des Geraetecodes (ganze Zahlen ohne Ueberlaufpruefung).
        /// </summary>
        public static object Convert(byte type, object value)
        {
            if (type == 11) return value == null ? "" : value.ToString();
            if (value is string) value = Double.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture);
            if (value is bool) value = (bool)value ? 1 : 0;
            if (type == 8) return System.Convert.ToSingle(value);
            long l;
            if (value is float || value is double) l = (long)System.Convert.ToDouble(value);
            else if (value is ulong) l = unchecked((long)(ulong)value);
            else l = System.Convert.ToInt64(value);
            unchecked
            {
                switch (type)
                {
                    case 1: return (byte)l;
                    case 2: return (sbyte)l;
                    case 3: return (ushort)l;
                    case 4: return (short)l;
                    case 5: return (uint)l;
                    case 6: return (int)l;
                    case 7: return l != 0;
                }
            }
            throw new ArgumentException("type");
        }
    }
}
