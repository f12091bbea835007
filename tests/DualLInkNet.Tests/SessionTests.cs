/*
 * Drives whole sessions through the real MainForm on its UI thread against a running hub. Each
 * simulator gets a StateFile, and a SignalRService plays the other pilot. Each test opens its form
 * with Open and closes it in finally with Shut, which stops the form's timers. xUnit runs the
 * tests of one collection one at a time, so these never overlap on the hub, the process-wide
 * SHAREDCOCKPIT_HUB_URL or the selected state file. Session codes differ per test.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DualLInkNet.Core;
using DualLInkNet.Models;
using DualLInkNet.Network;
using DualLInkNet.Services;
using Xunit;
using static DualLInkNet.Aircraft.AircraftDataDefinition;

namespace DualLInkNet.Tests
{
    /// <summary>
    /// The program's jobs end to end: the real MainForm on the UI thread, the hub replacement, and
    /// the test as the other pilot through the program's own SignalRService.
    /// </summary>
    [Collection("hub")]
    public class SessionTests
    {
        /// <summary>
        /// The form is created and shown inside Ui.Run, on the thread that the later Ui calls use.
        /// </summary>
        private static MainForm Open() => Ui.Run(() => { var form = new MainForm(); form.Show(); return form; });

        /// <summary>
        /// Stops the form's timers as closing it does, without the process exit that follows a close.
        /// </summary>
        private static void Shut(MainForm form) => Ui.Run(() =>
        {
            // MainForm_FormClosing is private, so it is found by reflection and called with a null
            // FormClosingEventArgs; the handler must not read its argument for this to work.
            typeof(MainForm).GetMethod("MainForm_FormClosing", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(form, new object?[] { form, null });
            form.Dispose();
        });

        private static async Task<SignalRService> Pilot(string code, bool isHost, List<AircraftDataDto> received)
        {
            var pilot = new SignalRService();
            // The handler runs on another thread while the test reads the list, so both sides lock
            // on it.
            pilot.OnAircraftDataReceived += (s, dto) => { lock (received) received.Add(dto); };
            await pilot.ConnectAsync(code, isHost);
            return pilot;
        }

        private static bool Got(List<AircraftDataDto> received, Func<AircraftDataDto, bool> match)
        {
            lock (received) return received.Any(match);
        }

        [Fact]
        public async Task HostStreamsTheSimulatorAndFollowsItsEdits()
        {
            // The host starts at latitude 40.25, so its first packet can be told apart from the
            // later edit to 41.5.
            var state = new StateFile(("PLANE LATITUDE", 40.25)).Use();
            var form = Open();
            var received = new List<AircraftDataDto>();
            var hubUrl = Environment.GetEnvironmentVariable("SHAREDCOCKPIT_HUB_URL");
            try
            {
                // A hub that can't be reached is logged, and hosting again once it is up works.
                Environment.SetEnvironmentVariable("SHAREDCOCKPIT_HUB_URL", "http://127.0.0.1:1/sharedcockpithub");
                // The code is typed as "Host-Job " but joined below as "host-job", so the test
                // relies on both spellings naming one session.
                Ui.Click(form, "Host Session", "Host-Job ");
                Wait.Until(() => Ui.Text(form, "debugTextBox").Contains("Connection failed: "), "the failure in the log");
                Environment.SetEnvironmentVariable("SHAREDCOCKPIT_HUB_URL", hubUrl);
                // No code is passed this time, so the click relies on the form still holding the
                // code from the failed attempt.
                Ui.Click(form, "Host Session");
                Wait.Until(() => Ui.Shows(form, "Give Controls"), "the host to connect");
                // With isHost false, the test pilot joins the session the form hosts.
                var pilot = await Pilot("host-job", false, received);

                Wait.Until(() => Got(received, d => d.Latitude == 40.25), "the host's position");
                // Editing the file stands for the pilot's own changes in the sim; a later packet
                // must carry both the new position and the beacon.
                state.Set(("PLANE LATITUDE", 41.5), ("LIGHT BEACON", 1));
                Wait.Until(() => Got(received, d => d.Latitude == 41.5 && d.LightBeacon == 1), "the edited position");
                await pilot.DisconnectAsync();
            }
            finally
            {
                Environment.SetEnvironmentVariable("SHAREDCOCKPIT_HUB_URL", hubUrl);
                Shut(form);
            }
        }

        [Fact]
        public async Task JoinerWritesTheFirstFixAndThenSmoothsTowardTheNewest()
        {
            var state = new StateFile().Use();
            var form = Open();
            try
            {
                // This time the test pilot hosts (isHost true) and connects before the form joins.
                var pilot = await Pilot("join-job", true, new List<AircraftDataDto>());
                Ui.Click(form, "Join Session", "join-job");
                Wait.Until(() => Ui.Shows(form, "Take Controls"), "the joiner to connect");

                await pilot.SendAircraftDataAsync(new AircraftDataDto { Latitude = 30, Longitude = 10, Altitude = 2000, GroundSpeed = 120 });
                // The first fix must appear exactly (30 and 2000) rather than eased toward, since
                // there is nothing earlier to smooth from.
                Wait.Until(() => state["PLANE LATITUDE"] == 30 && state["PLANE ALTITUDE"] == 2000, "the first fix");
                // Alt and GS are shown with one decimal, and AIRBORNE while OnGround is 0.
                Wait.Until(() => Ui.Text(form, "statusLabel") == "Data: Alt=2000.0, GS=120.0, AIRBORNE", "the airborne status");

                await pilot.SendAircraftDataAsync(new AircraftDataDto { Latitude = 31, Longitude = 10, Altitude = 2000, GroundSpeed = 5, OnGround = 1 });
                var seen = new List<double>();
                // Each check records the latitude written so far. Smoothing is shown by at least
                // one value strictly between 30.01 and 30.99 on the way from 30 to 31; a form that
                // jumped straight to 31 would record none.
                Wait.Until(() => { seen.Add(state["PLANE LATITUDE"]); return seen.Last() > 30.999; }, "the newest target");
                Assert.Contains(seen, latitude => latitude > 30.01 && latitude < 30.99);
                // The label follows the newest packet (GS 5, OnGround 1), not the eased position.
                Assert.Equal("Data: Alt=2000.0, GS=5.0, ON GROUND", Ui.Text(form, "statusLabel"));

                // With smoothing off, each packet is written as it comes.
                Ui.Run(() => Ui.Field<CheckBox>(form, "smoothingCheckbox").Checked = false);
                // The checkbox was cleared inside Ui.Run, on the form's own thread. An exact 32
                // holds only if the packet is written without easing.
                await pilot.SendAircraftDataAsync(new AircraftDataDto { Latitude = 32, Longitude = 10, Altitude = 2000, GroundSpeed = 5, OnGround = 1 });
                Wait.Until(() => state["PLANE LATITUDE"] == 32, "the packet as it came");
                await pilot.DisconnectAsync();
            }
            finally
            {
                Shut(form);
            }
        }

        [Fact]
        public async Task GivingAndTakingControlsSwapsTheRoles()
        {
            var state = new StateFile(("PLANE LATITUDE", 40.25)).Use();
            var form = Open();
            var received = new List<AircraftDataDto>();
            try
            {
                Ui.Click(form, "Host Session", "control-job");
                Wait.Until(() => Ui.Shows(form, "Give Controls"), "the host to connect");
                var pilot = await Pilot("control-job", false, received);
                Wait.Until(() => Got(received, d => d.Latitude == 40.25), "the host's data");

                // While the host has control, what the other side sends is not applied.
                await pilot.SendAircraftDataAsync(new AircraftDataDto { Latitude = 5, Longitude = 6 });
                // When nothing should change there is no event to wait for, so a fixed pause gives
                // a wrongly applied packet time to show.
                Thread.Sleep(500);
                Assert.Equal(40.25, state["PLANE LATITUDE"]);

                Ui.Click(form, "Give Controls");
                // After Give Controls, the pilot must report HasControl and the form's button must
                // read Take Controls.
                Wait.Until(() => pilot.HasControl && Ui.Shows(form, "Take Controls"), "the hand-over");
                Thread.Sleep(300);
                // The pause lets packets the form sent before the hand-over arrive before the list
                // is cleared, so that Got(received, d => true) below means the form stopped
                // sending.
                lock (received) received.Clear();
                await pilot.SendAircraftDataAsync(new AircraftDataDto { Latitude = 5, Longitude = 6 });
                Wait.Until(() => state["PLANE LATITUDE"] == 5, "the former host to apply data");
                Assert.False(Got(received, d => true));

                // The pilot hands control back, so the form must show Give Controls again and
                // resume sending latitude 5, the value now in its sim.
                await pilot.TransferControlAsync(true);
                Wait.Until(() => !pilot.HasControl && Ui.Shows(form, "Give Controls"), "control back");
                Wait.Until(() => Got(received, d => d.Latitude == 5), "the host to send again");
                await pilot.DisconnectAsync();
            }
            finally
            {
                Shut(form);
            }
        }

        [Fact]
        public void LightSwitchedInTheControllingSimReachesTheOtherSim()
        {
            // The stub reads the state path once, when its SimConnect is built, so hostState must
            // be selected before the host opens and joinState before the joiner does.
            var hostState = new StateFile().Use();
            var host = Open();
            MainForm? joiner = null;
            try
            {
                Ui.Click(host, "Host Session", "light-job");
                Wait.Until(() => Ui.Shows(host, "Give Controls"), "the host to connect");
                var joinState = new StateFile().Use();
                joiner = Open();
                Ui.Click(joiner, "Join Session", "light-job");
                Wait.Until(() => Ui.Shows(joiner, "Take Controls"), "the joiner to connect");

                // Only the lights change in the host's file; they must reach the joiner's file,
                // and the joiner's label must show sync active.
                hostState.Set(("LIGHT STROBE", 1), ("LIGHT TAXI", 1));
                Wait.Until(() => joinState["LIGHT STROBE"] == 1 && joinState["LIGHT TAXI"] == 1, "the lights in the other sim");
                Wait.Until(() => Ui.Text(joiner, "lightStatusLabel") == "Light Sync: Active ✓", "the light sync label");
            }
            finally
            {
                Shut(host);
                if (joiner != null) Shut(joiner);
            }
        }

        [Fact]
        public void ClearLogButtonTakesTheClickAtItsCentreAndEmptiesTheLog()
        {
            new StateFile().Use();
            var form = Open();
            try
            {
                Ui.Run(() =>
                {
                    var log = Ui.Field<TextBox>(form, "debugTextBox");
                    log.AppendText("a line of the log");
                    var button = form.Controls.OfType<Button>().First(b => b.Text == "Clear Log");
                    // Checks that the button is the topmost child at its centre, so no other
                    // control covers it, before clicking.
                    var centre = new Point(button.Left + button.Width / 2, button.Top + button.Height / 2);
                    Assert.Same(button, form.GetChildAtPoint(centre));
                    // PerformClick runs the Click handler synchronously, so the log is already
                    // empty on the next line.
                    button.PerformClick();
                    Assert.Equal("", log.Text);
                });
            }
            finally
            {
                Shut(form);
            }
        }

        [Fact]
        public async Task OtherVersionRelaysDataAndG1000EventsToTheClientsSim()
        {
            var state = new StateFile().Use();
            // This test uses UI.MainForm with SignalRClient, and closes the form with Close rather
            // than Shut.
            var form = Ui.Run(() => { var f = new UI.MainForm(); f.Show(); return f; });
            var host = new SignalRClient();
            var hostReceived = 0;
            try
            {
                Ui.Click(form, "Join Session", "g1000-job");
                // This form reports joining in statusLabel rather than through a button's text.
                Wait.Until(() => Ui.Text(form, "statusLabel").StartsWith("Joined session"), "the client to connect");
                host.OnAircraftDataReceived += (s, d) => hostReceived++;
                // The SignalRClient host joins after the form and counts every packet it receives
                // in hostReceived.
                await host.ConnectAsync("g1000-job", true);

                await host.SendAircraftDataAsync(new SimAircraftData { Latitude = 20, Longitude = 30 });
                // The host's position, sent as SimAircraftData, must appear in the client's file.
                Wait.Until(() => state["PLANE LATITUDE"] == 20, "the host's data in the client's sim");

                // Data from another sender reaches the client but is ignored by a host.
                var other = await Pilot("g1000-job", false, new List<AircraftDataDto>());
                // A SignalRService pilot joins as a third participant. Any latitude past 20 shows
                // its packet was applied, and hostReceived staying 0 shows the host ignored it.
                await other.SendAircraftDataAsync(new AircraftDataDto { Latitude = 21, Longitude = 30 });
                Wait.Until(() => state["PLANE LATITUDE"] > 20, "the other sender's data");
                Assert.Equal(0, hostReceived);

                await host.SendG1000EventAsync("g1000-job", new G1000EventData { EventID = (int)G1000EventManager.G1000_EVENT_ID.AP_FLC_HOLD, EventParam = 2 });
                // AP_FLC_HOLD with parameter 2 must appear as "EVENT FLIGHT_LEVEL_CHANGE=2", the
                // line the stub's TransmitClientEvent writes.
                Wait.Until(() => state.Lines().TryGetValue("EVENT FLIGHT_LEVEL_CHANGE", out var value) && value == "2", "the G1000 event");
                await other.DisconnectAsync();

                // Joining again releases the earlier hub connection.
                var earlier = Ui.Field<SignalRClient>(form, "networkClient");
                // networkClient is read before clicking again; the click must replace it and close
                // the earlier connection.
                Ui.Click(form, "Join Session");
                Wait.Until(() => Ui.Field<SignalRClient>(form, "networkClient") != earlier && !earlier.IsConnected(), "the earlier connection to close");
            }
            finally
            {
                host.Dispose();
                Ui.Run(() => form.Close());
            }
        }
    }
}
