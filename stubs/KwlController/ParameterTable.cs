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
//     Parameter(id) / Setzen(id, wert) ohne Blick auf Betriebsart und Schreibschutz; Neu, NurLesen, Bereich und
//     Gruppe zum Anlegen; ListenAnlegen(gruppe) / ListenAktualisieren(): die Parameter- und Gruppenliste 50-58,
//     62-65 (Seite 67, Optionen 66), aus der Device.DeviceInitialize die Liste laedt (Controller, HESP-Tunnel).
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
        const int SEITENGROESSE = 256;
        Dictionary<ushort, StandInParameter> parameters = new Dictionary<ushort, StandInParameter>();
        List<ushort[]> gruppen = new List<ushort[]>();
        List<string> gruppenNamen = new List<string>();

        public StandInParameter Find(ushort id)
        {
            lock (Sync)
            {
                StandInParameter p = Parameter(id);
                if (!Online || p == null) return null;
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

        #region Anlegen und Parameterliste
        /// <summary>
        /// Ein Parameter unabhaengig von Betriebsart und Erreichbarkeit; null, wenn es ihn nicht gibt.
        /// </summary>
        public StandInParameter Parameter(ushort id)
        {
            lock (Sync)
            {
                StandInParameter p;
                return parameters.TryGetValue(id, out p) ? p : null;
            }
        }

        /// <summary>
        /// Setzt den ersten Wert eines Parameters (auch wenn er nicht schreibbar ist).
        /// </summary>
        public void Setzen(ushort id, object wert)
        {
            StandInParameter p = Parameter(id);
            p.Values[0] = Convert(p.Type, wert);
        }

        /// <summary>
        /// Legt einen Parameter an (Minimum und Maximum nach seinem Typ).
        /// </summary>
        public StandInParameter Neu(ushort id, byte typ, ushort anzahl, string name, ushort gruppe, string format, bool app, bool boot)
        {
            StandInParameter p = new StandInParameter(id, typ, anzahl, name);
            p.Group = gruppe;
            p.Format = format;
            p.Application = app;
            p.Bootloader = boot;
            switch (typ)
            {
                case 1: p.Max = 255; break;
                case 2: p.Min = -128; p.Max = 127; break;
                case 3: p.Max = 65535; break;
                case 4: p.Min = -32768; p.Max = 32767; break;
                case 5: p.Max = 16777216; break;
                case 6: p.Min = -16777216; p.Max = 16777216; break;
                case 8: p.Min = -1000000; p.Max = 1000000; break;
            }
            Add(p);
            return p;
        }

        public StandInParameter NurLesen(StandInParameter p)
        {
            p.Access = (ushort)0x55;
            p.Writable = false;
            return p;
        }

        public void Bereich(StandInParameter p, float min, float max, float vorgabe, params object[] werte)
        {
            p.Min = min;
            p.Max = max;
            p.Default = vorgabe;
            for (int i = 0; i < werte.Length; i++)
                p.Values[i] = Convert(p.Type, werte[i]);
        }

        /// <summary>
        /// Eine Gruppe fuer die Gruppenliste 62-65.
        /// </summary>
        public void Gruppe(ushort id, ushort eltern, string name)
        {
            gruppen.Add(new ushort[] { id, eltern });
            gruppenNamen.Add(name);
        }

        /// <summary>
        /// Legt die Parameterliste 50-58, die Gruppenliste 62-65, die Optionen 66 und die Seite 67 in der Gruppe an
        /// (nur Applikation); ListenAktualisieren fuellt sie.
        /// </summary>
        public void ListenAnlegen(ushort gruppe)
        {
            NurLesen(Neu(50, 5, 1, "ParameterCount", gruppe, "{0}", true, false));
            NurLesen(Neu(51, 3, 0, "ParameterIds", gruppe, "{0}", true, false));
            NurLesen(Neu(52, 3, 0, "ParameterGroups", gruppe, "{0}", true, false));
            NurLesen(Neu(53, 11, SEITENGROESSE, "ParameterNames", gruppe, "{0}", true, false));
            NurLesen(Neu(54, 11, SEITENGROESSE, "ParameterDescriptions", gruppe, "{0}", true, false));
            NurLesen(Neu(55, 11, SEITENGROESSE, "ParameterFormats", gruppe, "{0}", true, false));
            NurLesen(Neu(56, 3, 0, "ParameterAccess", gruppe, "{0}", true, false));
            NurLesen(Neu(57, 3, 0, "ParameterTypes", gruppe, "{0}", true, false));
            NurLesen(Neu(58, 3, 0, "ParameterCounts", gruppe, "{0}", true, false));
            NurLesen(Neu(62, 5, 1, "GroupCount", gruppe, "{0}", true, false));
            NurLesen(Neu(63, 3, 0, "GroupIds", gruppe, "{0}", true, false));
            NurLesen(Neu(64, 3, 0, "GroupParents", gruppe, "{0}", true, false));
            NurLesen(Neu(65, 11, 0, "GroupNames", gruppe, "{0}", true, false));
            Neu(66, 8, 4, "ParameterOptions", gruppe, "{0}", true, false).OnWrite = Optionen;
            Neu(67, 5, 1, "ListPage", gruppe, "{0}", true, false).OnWrite = (q, s) => ListenAktualisieren();
        }

        /// <summary>
        /// Fuellt die Parameterliste 50-58 (Seite aus 67) und die Gruppenliste 62-65 aus der Tabelle.
        /// </summary>
        public void ListenAktualisieren()
        {
            List<StandInParameter> liste = All().FindAll(q => q.Application);
            int n = liste.Count;
            Setzen(50, n);
            Fuellen(51, liste.ConvertAll(q => (object)q.Id));
            Fuellen(52, liste.ConvertAll(q => (object)q.Group));
            Fuellen(56, liste.ConvertAll(q => (object)q.Access));
            Fuellen(57, liste.ConvertAll(q => (object)(ushort)q.Type));
            Fuellen(58, liste.ConvertAll(q => (object)q.Count));
            int seite = (int)(uint)Parameter(67).Values[0];
            object[] namen = Parameter(53).Values;
            object[] beschreibungen = Parameter(54).Values;
            object[] formate = Parameter(55).Values;
            for (int i = 0; i < SEITENGROESSE; i++)
            {
                int k = seite * SEITENGROESSE + i;
                namen[i] = k < n ? liste[k].Name : "";
                beschreibungen[i] = k < n ? liste[k].Description : "";
                formate[i] = k < n ? liste[k].Format : "";
            }
            Setzen(62, gruppen.Count);
            Fuellen(63, gruppen.ConvertAll(g => (object)g[0]));
            Fuellen(64, gruppen.ConvertAll(g => (object)g[1]));
            Fuellen(65, gruppenNamen.ConvertAll(g => (object)g));
        }

        void Fuellen(ushort id, List<object> werte)
        {
            StandInParameter p = Parameter(id);
            p.Count = (ushort)werte.Count;
            p.Values = werte.ToArray();
        }
        /// <summary>
        /// 66: nach dem Schreiben einer Parameter-ID in [0] stehen Minimum, Maximum und Vorgabe in [1..3].
        /// </summary>
        void Optionen(StandInParameter p, ushort subId)
        {
            if (subId != 0) return;
            StandInParameter q = Parameter((ushort)(float)p.Values[0]);
            p.Values[1] = q == null ? 0f : q.Min;
            p.Values[2] = q == null ? 0f : q.Max;
            p.Values[3] = q == null ? 0f : q.Default;
        }
        #endregion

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
