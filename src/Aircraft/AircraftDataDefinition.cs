/*
 * Registers the SimConnect data definitions the program reads and writes, every variable as a
 * FLOAT64. There are three: the full aircraft state, indicated airspeed alone, and the five lights
 * alone. Each definition is built by adding variables one at a time and then binding a struct
 * whose fields follow the same order. RegisterDataDefinitions must therefore run once on a new
 * connection before any request or set names these DEFINITIONS. AircraftVariables is the one list
 * the full and light definitions draw on, so its order must match SimAircraftData field for field,
 * and its last five entries must stay the lights in LightStruct's order.
 */
using System.Runtime.InteropServices;
using Microsoft.FlightSimulator.SimConnect;

namespace DualLInkNet.Aircraft
{
    /// <summary>
    /// The SimConnect data definitions and request IDs that the program registers and uses.
    /// </summary>
    public static class AircraftDataDefinition
    {
        /// <summary>
        /// The enum values (0 to 3) are the IDs SimConnect receives, so adding or reordering
        /// members changes which ID each definition gets.
        /// </summary>
        public enum DEFINITIONS
        {
            AircraftData,
            AirspeedData,
            G1000Data,
            LightData
        }

        public enum DATA_REQUESTS
        {
            /// <summary>
            /// The only request ID, and SimConnectService drops replies that carry any other.
            /// </summary>
            AircraftRequest = 0
        }

        /// <summary>
        /// Pack = 1 with nothing but doubles keeps the struct exactly the sequence of FLOAT64
        /// values SimConnect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        public struct AirspeedStruct
        {
            public double AirspeedIndicated;
        }

        /// <summary>
        /// The five lights alone, so that setting them leaves the rest of the aircraft untouched.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
        public struct LightStruct
        {
            /// <summary>
            /// The order must match the last five AircraftVariables, beacon through strobe, because
            /// RegisterDataDefinitions adds them to LightData in list order.
            /// </summary>
            public double LightBeacon;
            public double LightLanding;
            public double LightTaxi;
            public double LightNav;
            public double LightStrobe;
        }

        /// <summary>
        /// A cockpit event relayed through the hub: EventID is a G1000_EVENT_ID value.
        /// </summary>
        public class G1000EventData
        {
            public int EventID { get; set; }
            public int EventParam { get; set; }
        }

        /// <summary>
        /// Simulation variables of SimAircraftData, in the order of its fields.
        /// </summary>
        private static readonly (string name, string units)[] AircraftVariables =
        {
            ("PLANE LATITUDE", "degrees"),
            ("PLANE LONGITUDE", "degrees"),
            ("PLANE ALTITUDE", "feet"),
            ("PLANE PITCH DEGREES", "degrees"),
            ("PLANE BANK DEGREES", "degrees"),
            ("PLANE HEADING DEGREES TRUE", "degrees"),
            ("GENERAL ENG THROTTLE LEVER POSITION:1", "percent"),
            ("AILERON POSITION", "position"),
            ("ELEVATOR POSITION", "position"),
            ("RUDDER POSITION", "position"),
            ("BRAKE LEFT POSITION", "position"),
            ("BRAKE RIGHT POSITION", "position"),
            ("BRAKE PARKING POSITION", "bool"),
            ("GENERAL ENG MIXTURE LEVER POSITION:1", "percent"),
            ("FLAPS HANDLE INDEX", "number"),
            ("GEAR HANDLE POSITION", "bool"),
            ("GROUND VELOCITY", "knots"),
            ("VERTICAL SPEED", "feet per second"),
            ("AIRSPEED TRUE", "knots"),
            ("AIRSPEED INDICATED", "knots"),
            ("SIM ON GROUND", "bool"),
            ("VELOCITY BODY X", "feet per second"),
            ("VELOCITY BODY Y", "feet per second"),
            ("VELOCITY BODY Z", "feet per second"),
            ("ELEVATOR TRIM POSITION", "radians"),
            ("LIGHT BEACON", "bool"),
            ("LIGHT LANDING", "bool"),
            ("LIGHT TAXI", "bool"),
            ("LIGHT NAV", "bool"),
            ("LIGHT STROBE", "bool")
        };

        /// <summary>
        /// The last five aircraft variables, the lights, also form their own definition.
        /// </summary>
        private const int LightCount = 5;

        public static void RegisterDataDefinitions(SimConnect simConnect)
        {
            foreach (var (name, units) in AircraftVariables)
            {
                Add(simConnect, DEFINITIONS.AircraftData, name, units);
            }
            // Bound only after all 30 Add calls, because SimConnect fills the struct's fields in
            // the order the variables were added.
            simConnect.RegisterDataDefineStruct<Models.SimAircraftData>(DEFINITIONS.AircraftData);

            Add(simConnect, DEFINITIONS.AirspeedData, "AIRSPEED INDICATED", "knots");
            simConnect.RegisterDataDefineStruct<AirspeedStruct>(DEFINITIONS.AirspeedData);

            // Skip(30 - 5) = Skip(25) leaves LIGHT BEACON through LIGHT STROBE. A variable
            // appended after the lights would shift this window and put the wrong variable into
            // LightStruct.
            foreach (var (name, units) in AircraftVariables.Skip(AircraftVariables.Length - LightCount))
            {
                Add(simConnect, DEFINITIONS.LightData, name, units);
            }
            simConnect.RegisterDataDefineStruct<LightStruct>(DEFINITIONS.LightData);
        }

        private static void Add(SimConnect simConnect, DEFINITIONS definition, string name, string units)
        {
            // Every datum is FLOAT64 with epsilon 0 and no datum ID, which is why every bound
            // struct holds only doubles.
            simConnect.AddToDataDefinition(definition, name, units, SIMCONNECT_DATATYPE.FLOAT64, 0.0f, SimConnect.SIMCONNECT_UNUSED);
        }
    }
}
