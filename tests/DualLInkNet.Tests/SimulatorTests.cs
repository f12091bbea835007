/*
 * Runs SimConnectService and SimConnectManager against the SimConnect stub, with IntPtr.Zero as
 * the window. Because of that the stub posts nothing, and Poll must call ProcessMessage itself to
 * deliver the reply that RequestAircraftData queued. The tests cover three things: values from the
 * file must land in the matching fields, a light change must be reported once, and a light set by
 * the program must not be echoed back.
 */
using DualLInkNet.Aircraft;
using DualLInkNet.Core;
using DualLInkNet.Models;
using DualLInkNet.Services;
using Xunit;

namespace DualLInkNet.Tests
{
    /// <summary>
    /// SimConnectService and SimConnectManager against the simulator stand-in, with no window:
    /// replies are picked up by the caller's own receive call.
    /// </summary>
    public class SimulatorTests
    {
        /// <summary>
        /// Must list AircraftVariables in the same order; the first test gives each entry its index
        /// plus 0.5 and expects that value in the field with the same index.
        /// </summary>
        private static readonly string[] Variables =
        {
            "PLANE LATITUDE", "PLANE LONGITUDE", "PLANE ALTITUDE", "PLANE PITCH DEGREES", "PLANE BANK DEGREES",
            "PLANE HEADING DEGREES TRUE", "GENERAL ENG THROTTLE LEVER POSITION:1", "AILERON POSITION", "ELEVATOR POSITION",
            "RUDDER POSITION", "BRAKE LEFT POSITION", "BRAKE RIGHT POSITION", "BRAKE PARKING POSITION",
            "GENERAL ENG MIXTURE LEVER POSITION:1", "FLAPS HANDLE INDEX", "GEAR HANDLE POSITION", "GROUND VELOCITY",
            "VERTICAL SPEED", "AIRSPEED TRUE", "AIRSPEED INDICATED", "SIM ON GROUND", "VELOCITY BODY X", "VELOCITY BODY Y",
            "VELOCITY BODY Z", "ELEVATOR TRIM POSITION", "LIGHT BEACON", "LIGHT LANDING", "LIGHT TAXI", "LIGHT NAV", "LIGHT STROBE"
        };

        private static SimConnectService Connect(out List<SimAircraftData> received, out List<(string, bool)> lights)
        {
            var service = new SimConnectService(IntPtr.Zero);
            var data = received = new List<SimAircraftData>();
            var changes = lights = new List<(string, bool)>();
            // The handlers are attached before Connect, though nothing is raised until
            // ProcessMessage runs.
            service.OnAircraftDataReceived += (s, d) => data.Add(d);
            service.OnLightStateChanged += (s, light) => changes.Add(light);
            service.Connect();
            return service;
        }

        private static void Poll(SimConnectService service)
        {
            service.RequestAircraftData();
            // With no window, this call is what delivers the reply.
            service.ProcessMessage();
        }

        [Fact]
        public void RequestReturnsEveryVariableOfTheFileInItsField()
        {
            // Values 0.5 through 29.5 are distinct and non-zero, so a variable read as the missing
            // default 0, or two swapped fields, fail the check.
            new StateFile(Variables.Select((name, i) => (name, i + 0.5)).ToArray()).Use();
            using var service = Connect(out var received, out _);

            Poll(service);

            var fields = typeof(SimAircraftData).GetFields();
            // Also checks that the struct has exactly as many fields as the list.
            Assert.Equal(Variables.Length, fields.Length);
            Assert.All(fields.Select((field, i) => (field, i)), f => Assert.Equal(f.i + 0.5, (double)f.field.GetValue(received.Single())));
        }

        [Fact]
        public void LightSwitchedInTheSimIsReportedOnce()
        {
            var state = new StateFile().Use();
            using var service = Connect(out var received, out var lights);
            // In the first poll every light is 0 in both the file and the lights array, so nothing
            // is reported.
            Poll(service);

            state.Set(("LIGHT LANDING", 1));
            // This poll reports ("Landing", true); the next sees no change, giving one report for
            // three received snapshots.
            Poll(service);
            Poll(service);

            Assert.Equal(new[] { ("Landing", true) }, lights);
            Assert.Equal(3, received.Count);
            Assert.Equal(1.0, service.GetCurrentLightStates().landing);
        }

        [Fact]
        public void SetLightsWritesOnlyTheLightsAndIsNotReportedBack()
        {
            var state = new StateFile().Use();
            var before = state.Lines();
            using var service = Connect(out _, out var lights);

            // Latitude and Altitude are set too, to show that SetLights ignores them: afterwards
            // only LIGHT NAV and LIGHT STROBE may differ in the file.
            service.SetLights(new SimAircraftData { LightNav = 1, LightStrobe = 1, Latitude = 1, Altitude = 2 });
            // The poll reads back NAV and STROBE at 1, which lights already holds, so no change is
            // reported.
            Poll(service);

            var after = state.Lines();
            Assert.Equal(new[] { "LIGHT NAV", "LIGHT STROBE" }, after.Keys.Where(k => after[k] != before[k]));
            Assert.Empty(lights);
            Assert.Equal((0.0, 0.0, 0.0, 1.0, 1.0), service.GetCurrentLightStates());
        }

        [Fact]
        public void ConnectThrowsWhenNoSimulatorRuns()
        {
            // Points SIMCONNECT_STATE at a file expected not to exist, so the stub's constructor
            // throws; ThrowsAny accepts any exception type.
            Environment.SetEnvironmentVariable("SIMCONNECT_STATE", Path.Combine(Path.GetTempPath(), "no-simulator.txt"));
            Assert.ThrowsAny<Exception>(() => new SimConnectService(IntPtr.Zero).Connect());
        }

        [Fact]
        public void G1000EventsReachTheSimUnderTheirSimEventNames()
        {
            var state = new StateFile().Use();
            using var manager = new SimConnectManager(IntPtr.Zero);

            manager.SendG1000Event(G1000EventManager.G1000_EVENT_ID.AP_FLC_HOLD, 3);
            manager.ProcessG1000Event(new AircraftDataDefinition.G1000EventData { EventID = (int)G1000EventManager.G1000_EVENT_ID.COM1_RADIO_SWAP });
            // The event with ID 0 must write nothing. The expected lines are the two others, in
            // the order they were appended, and COM1_RADIO_SWAP has no parameter, so it is written
            // as 0.
            manager.ProcessG1000Event(new AircraftDataDefinition.G1000EventData { EventID = 0, EventParam = 7 });

            var events = state.Lines().Where(p => p.Key.StartsWith("EVENT ")).ToArray();
            Assert.Equal(new[] { "EVENT FLIGHT_LEVEL_CHANGE=3", "EVENT COM1_RADIO_SWAP=0" }, events.Select(p => p.Key + "=" + p.Value));
        }
    }
}
