// A stand-in for the simulator's SimConnect client library (Microsoft.FlightSimulator.SimConnect).
// It is no simulator: the user aircraft's simulation variables live in a text file, one
// "SIMULATION VARIABLE=value" a line, at the path in SIMCONNECT_STATE (else simconnect-state.txt
// in the working directory). Requests are answered from that file, sets and client events are
// written into it. Only the members that the program calls are here.
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { FLOAT64 }
    public enum SIMCONNECT_PERIOD { ONCE }
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }
    public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT }
    public enum SIMCONNECT_EVENT_FLAG { GROUPID_IS_PRIORITY }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA
    {
        public uint dwRequestID;
        public object[] dwData = Array.Empty<object>();
    }

    public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;

        private static readonly MethodInfo WndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)!;
        private readonly object sync = new object();
        private readonly string statePath;
        private readonly IntPtr hWnd;
        private readonly int userEventWin32;
        private readonly Dictionary<uint, List<string>> definitions = new();
        private readonly Dictionary<uint, Type> structs = new();
        private readonly Dictionary<uint, string> simEvents = new();
        private readonly Queue<SIMCONNECT_RECV_SIMOBJECT_DATA> replies = new();

        public event RecvSimobjectDataEventHandler? OnRecvSimobjectData;

        /// <summary>
        /// Throws IOException when the state file is missing, whereas the real constructor throws a
        /// COMException when no simulator answers. szName, hEventHandle and ConfigIndex are
        /// ignored.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle? hEventHandle, uint ConfigIndex)
        {
            statePath = Path.GetFullPath(Environment.GetEnvironmentVariable("SIMCONNECT_STATE") ?? "simconnect-state.txt");
            if (!File.Exists(statePath))
                throw new IOException($"No simulator is running: {statePath} does not exist");
            this.hWnd = hWnd;
            userEventWin32 = (int)UserEventWin32;
        }

        /// <summary>
        /// DatumType, fEpsilon and DatumID are ignored, and units are never converted, unlike
        /// SimConnect.
        /// </summary>
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            lock (sync)
            {
                if (!definitions.TryGetValue(Id(DefineID), out var names))
                    definitions[Id(DefineID)] = names = new List<string>();
                names.Add(DatumName);
            }
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            lock (sync) structs[Id(dwID)] = typeof(T);
        }

        /// <summary>
        /// ObjectID, Period, Flags, origin, interval and limit are ignored. Every request is
        /// answered once from the file, with a missing variable read as 0.
        /// </summary>
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            lock (sync)
            {
                var state = ReadState();
                var names = definitions[Id(DefineID)];
                var type = structs[Id(DefineID)];
                object data = Activator.CreateInstance(type)!;
                var fields = Fields(type);
                for (int i = 0; i < fields.Length; i++)
                    fields[i].SetValue(data, state.TryGetValue(names[i], out var value) ? double.Parse(value, CultureInfo.InvariantCulture) : 0.0);
                replies.Enqueue(new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = Id(RequestID), dwData = new[] { data } });
            }

            // As the simulator posts its message to the window, the window's own thread handles it.
            var control = hWnd == IntPtr.Zero ? null : Control.FromHandle(hWnd);
            control?.BeginInvoke(new Action(() =>
                WndProc.Invoke(control, new object[] { Message.Create(hWnd, userEventWin32, IntPtr.Zero, IntPtr.Zero) })));
        }

        public void ReceiveMessage()
        {
            SIMCONNECT_RECV_SIMOBJECT_DATA[] pending;
            lock (sync)
            {
                pending = replies.ToArray();
                replies.Clear();
            }
            foreach (var reply in pending)
                OnRecvSimobjectData?.Invoke(this, reply);
        }

        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
        {
            lock (sync)
            {
                var names = definitions[Id(DefineID)];
                var fields = Fields(pDataSet.GetType());
                var values = new Dictionary<string, string>();
                for (int i = 0; i < fields.Length; i++)
                    values[names[i]] = Convert.ToDouble(fields[i].GetValue(pDataSet)).ToString("R", CultureInfo.InvariantCulture);
                WriteState(values);
            }
        }

        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
            lock (sync) simEvents[Id(EventID)] = EventName;
        }

        /// <summary>
        /// An unmapped event throws here, whereas SimConnect reports such errors later through an
        /// exception message.
        /// </summary>
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            lock (sync)
            {
                if (!simEvents.TryGetValue(Id(EventID), out var name))
                    throw new ArgumentException($"Client event {EventID} is not mapped to a sim event");
                WriteState(new Dictionary<string, string> { ["EVENT " + name] = dwData.ToString(CultureInfo.InvariantCulture) });
            }
        }

        /// <summary>
        /// Only drops queued replies; unlike SimConnect, which closes the connection, this object
        /// keeps working afterwards.
        /// </summary>
        public void Dispose()
        {
            lock (sync) replies.Clear();
        }

        private static uint Id(Enum value) => Convert.ToUInt32(value);

        private static FieldInfo[] Fields(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public).OrderBy(f => f.MetadataToken).ToArray();

        private Dictionary<string, string> ReadState()
        {
            var state = new Dictionary<string, string>();
            foreach (var line in File.ReadAllLines(statePath))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) state[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return state;
        }

        /// <summary>
        /// Replaces the lines of the given variables, appends the new ones, and swaps the file in
        /// whole so that a reader never sees half of it.
        /// </summary>
        private void WriteState(Dictionary<string, string> values)
        {
            var lines = File.ReadAllLines(statePath).ToList();
            var left = new Dictionary<string, string>(values);
            for (int i = 0; i < lines.Count; i++)
            {
                int eq = lines[i].IndexOf('=');
                string key = eq > 0 ? lines[i].Substring(0, eq).Trim() : "";
                if (left.TryGetValue(key, out var value))
                {
                    lines[i] = key + "=" + value;
                    left.Remove(key);
                }
            }
            lines.AddRange(left.Select(pair => pair.Key + "=" + pair.Value));
            string temporary = statePath + ".tmp";
            File.WriteAllLines(temporary, lines);
            File.Replace(temporary, statePath, null);
        }
    }
}
