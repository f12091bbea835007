/*
 * Two unrelated helpers share this file. G1000EventManager registers its client event IDs with
 * SimConnect sim event names when it is constructed, then sends those events to the user aircraft.
 * ProcessG1000Event is the entry point for received G1000EventData. InterpolationEngine keeps a
 * target aircraft state and a current smoothed state. SetTargetState replaces the target, and each
 * PerformInterpolationStep call moves the smoothed state a fraction of the remaining way toward
 * it. SimConnect exceptions in the event manager are caught and written to the console rather than
 * passed to callers.
 */
using Microsoft.FlightSimulator.SimConnect;
using System;
using System.Collections.Generic;
using static DualLInkNet.Aircraft.AircraftDataDefinition;
using DualLInkNet.Models;

namespace DualLInkNet.Core
{
    /// <summary>
    /// Turns numeric event IDs into SimConnect client events. Its ID numbers must match the numbers
    /// carried in the EventID of incoming G1000EventData.
    /// </summary>
    public class G1000EventManager
    {
        /// <summary>
        /// Nullable, and every method returns early when it is null, although the constructor takes
        /// a non-nullable SimConnect.
        /// </summary>
        private SimConnect? simConnect;

        /// <summary>
        /// Values run 1 to 113 with no gaps. Zero is not defined, and ProcessG1000Event uses zero
        /// to mean that no event is present.
        /// </summary>
        public enum G1000_EVENT_ID
        {
            // PFD Events
            G1000_PFD_SOFTKEY1 = 1,
            G1000_PFD_SOFTKEY2 = 2,
            G1000_PFD_SOFTKEY3 = 3,
            G1000_PFD_SOFTKEY4 = 4,
            G1000_PFD_SOFTKEY5 = 5,
            G1000_PFD_SOFTKEY6 = 6,
            G1000_PFD_SOFTKEY7 = 7,
            G1000_PFD_SOFTKEY8 = 8,
            G1000_PFD_SOFTKEY9 = 9,
            G1000_PFD_SOFTKEY10 = 10,
            G1000_PFD_SOFTKEY11 = 11,
            G1000_PFD_SOFTKEY12 = 12,
            G1000_PFD_DIRECTTO_BUTTON = 13,
            G1000_PFD_MENU_BUTTON = 14,
            G1000_PFD_FLIGHTPLAN_BUTTON = 15,
            G1000_PFD_CLEAR_BUTTON = 16,
            G1000_PFD_ENTER_BUTTON = 17,
            G1000_PFD_PROCEDURE_BUTTON = 18,
            G1000_PFD_GROUP_KNOB_INC = 19,
            G1000_PFD_GROUP_KNOB_DEC = 20,
            G1000_PFD_PAGE_KNOB_INC = 21,
            G1000_PFD_PAGE_KNOB_DEC = 22,
            G1000_PFD_CURSOR_BUTTON = 23,
            G1000_PFD_ZOOMIN_BUTTON = 24,
            G1000_PFD_ZOOMOUT_BUTTON = 25,

            // MFD events (using MFD prefixed events)
            G1000_MFD_SOFTKEY1 = 26,
            G1000_MFD_SOFTKEY2 = 27,
            G1000_MFD_SOFTKEY3 = 28,
            G1000_MFD_SOFTKEY4 = 29,
            G1000_MFD_SOFTKEY5 = 30,
            G1000_MFD_SOFTKEY6 = 31,
            G1000_MFD_SOFTKEY7 = 32,
            G1000_MFD_SOFTKEY8 = 33,
            G1000_MFD_SOFTKEY9 = 34,
            G1000_MFD_SOFTKEY10 = 35,
            G1000_MFD_SOFTKEY11 = 36,
            G1000_MFD_SOFTKEY12 = 37,
            G1000_MFD_DIRECTTO_BUTTON = 38,
            G1000_MFD_MENU_BUTTON = 39,
            G1000_MFD_FLIGHTPLAN_BUTTON = 40,
            G1000_MFD_CLEAR_BUTTON = 41,
            G1000_MFD_ENTER_BUTTON = 42,
            G1000_MFD_PROCEDURE_BUTTON = 43,
            G1000_MFD_GROUP_KNOB_INC = 44,
            G1000_MFD_GROUP_KNOB_DEC = 45,
            G1000_MFD_PAGE_KNOB_INC = 46,
            G1000_MFD_PAGE_KNOB_DEC = 47,
            G1000_MFD_CURSOR_BUTTON = 48,
            G1000_MFD_ZOOMIN_BUTTON = 49,
            G1000_MFD_ZOOMOUT_BUTTON = 50,

            // Autopilot Events
            AP_MASTER = 51,
            AP_HDG_HOLD = 52,
            AP_NAV1_HOLD = 53,
            AP_APR_HOLD = 54,
            AP_ALT_HOLD = 55,
            AP_VS_HOLD = 56,
            /// <summary>
            /// Registered under the sim event name FLIGHT_LEVEL_CHANGE rather than its own name.
            /// </summary>
            AP_FLC_HOLD = 57,
            /// <summary>
            /// The HDG, ALT, VS and FLC bug IDs map to the names HEADING_BUG_* and
            /// AP_ALT/VS/SPD_VAR_*, not to their enum names.
            /// </summary>
            HDG_BUG_INC = 58,
            HDG_BUG_DEC = 59,
            ALT_BUG_INC = 60,
            ALT_BUG_DEC = 61,
            VS_BUG_INC = 62,
            VS_BUG_DEC = 63,
            FLC_SPEED_INC = 64,
            FLC_SPEED_DEC = 65,

            // Radios
            COM1_RADIO_WHOLE_INC = 66,
            COM1_RADIO_WHOLE_DEC = 67,
            COM1_RADIO_FRACT_INC = 68,
            COM1_RADIO_FRACT_DEC = 69,
            COM1_RADIO_SWAP = 70,
            COM2_RADIO_WHOLE_INC = 71,
            COM2_RADIO_WHOLE_DEC = 72,
            COM2_RADIO_FRACT_INC = 73,
            COM2_RADIO_FRACT_DEC = 74,
            COM2_RADIO_SWAP = 75,
            NAV1_RADIO_WHOLE_INC = 76,
            NAV1_RADIO_WHOLE_DEC = 77,
            NAV1_RADIO_FRACT_INC = 78,
            NAV1_RADIO_FRACT_DEC = 79,
            NAV1_RADIO_SWAP = 80,
            NAV2_RADIO_WHOLE_INC = 81,
            NAV2_RADIO_WHOLE_DEC = 82,
            NAV2_RADIO_FRACT_INC = 83,
            NAV2_RADIO_FRACT_DEC = 84,
            NAV2_RADIO_SWAP = 85,

            // Transponder
            XPNDR_1_INC = 86,
            XPNDR_10_INC = 87,
            XPNDR_100_INC = 88,
            XPNDR_1000_INC = 89,
            XPNDR_1_DEC = 90,
            XPNDR_10_DEC = 91,
            XPNDR_100_DEC = 92,
            XPNDR_1000_DEC = 93,

            // Electrical
            MASTER_BATTERY_ON = 94,
            MASTER_BATTERY_OFF = 95,
            TOGGLE_MASTER_BATTERY = 96,
            TOGGLE_MASTER_ALTERNATOR = 97,
            TOGGLE_AVIONICS_MASTER = 98,

            // Lights
            TOGGLE_BEACON_LIGHTS = 99,
            TOGGLE_LANDING_LIGHTS = 100,
            TOGGLE_TAXI_LIGHTS = 101,
            TOGGLE_NAV_LIGHTS = 102,
            TOGGLE_STROBE_LIGHTS = 103,
            TOGGLE_PANEL_LIGHTS = 104,
            TOGGLE_CABIN_LIGHTS = 105,

            // Engine
            TOGGLE_STARTER1 = 106,
            TOGGLE_ELECT_FUEL_PUMP = 107,

            // OBI (Omni Bearing Indicator)
            VOR1_OBI_INC = 108,
            VOR1_OBI_DEC = 109,
            VOR2_OBI_INC = 110,
            VOR2_OBI_DEC = 111,

            // Barometer
            KOHLSMAN_INC = 112,
            KOHLSMAN_DEC = 113
        }

        /// <summary>
        /// Each enum value has one entry here. MapClientEvents registers only the IDs listed in
        /// this map, so a new enum value also needs an entry before it can reach a sim event.
        /// </summary>
        private readonly Dictionary<G1000_EVENT_ID, string> eventMap = new()
        {
            // PFD Events
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY1, "G1000_PFD_SOFTKEY1" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY2, "G1000_PFD_SOFTKEY2" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY3, "G1000_PFD_SOFTKEY3" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY4, "G1000_PFD_SOFTKEY4" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY5, "G1000_PFD_SOFTKEY5" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY6, "G1000_PFD_SOFTKEY6" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY7, "G1000_PFD_SOFTKEY7" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY8, "G1000_PFD_SOFTKEY8" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY9, "G1000_PFD_SOFTKEY9" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY10, "G1000_PFD_SOFTKEY10" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY11, "G1000_PFD_SOFTKEY11" },
            { G1000_EVENT_ID.G1000_PFD_SOFTKEY12, "G1000_PFD_SOFTKEY12" },
            { G1000_EVENT_ID.G1000_PFD_DIRECTTO_BUTTON, "G1000_PFD_DIRECTTO_BUTTON" },
            { G1000_EVENT_ID.G1000_PFD_MENU_BUTTON, "G1000_PFD_MENU_BUTTON" },
            { G1000_EVENT_ID.G1000_PFD_FLIGHTPLAN_BUTTON, "G1000_PFD_FLIGHTPLAN_BUTTON" },
            { G1000_EVENT_ID.G1000_PFD_CLEAR_BUTTON, "G1000_PFD_CLEAR_BUTTON" },
            { G1000_EVENT_ID.G1000_PFD_ENTER_BUTTON, "G1000_PFD_ENTER_BUTTON" },
            { G1000_EVENT_ID.G1000_PFD_PROCEDURE_BUTTON, "G1000_PFD_PROCEDURE_BUTTON" },
            { G1000_EVENT_ID.G1000_PFD_GROUP_KNOB_INC, "G1000_PFD_GROUP_KNOB_INC" },
            { G1000_EVENT_ID.G1000_PFD_GROUP_KNOB_DEC, "G1000_PFD_GROUP_KNOB_DEC" },
            { G1000_EVENT_ID.G1000_PFD_PAGE_KNOB_INC, "G1000_PFD_PAGE_KNOB_INC" },
            { G1000_EVENT_ID.G1000_PFD_PAGE_KNOB_DEC, "G1000_PFD_PAGE_KNOB_DEC" },
            { G1000_EVENT_ID.G1000_PFD_CURSOR_BUTTON, "G1000_PFD_CURSOR_BUTTON" },
            { G1000_EVENT_ID.G1000_PFD_ZOOMIN_BUTTON, "G1000_PFD_ZOOMIN_BUTTON" },
            { G1000_EVENT_ID.G1000_PFD_ZOOMOUT_BUTTON, "G1000_PFD_ZOOMOUT_BUTTON" },

            // MFD events (using MFD prefixed events)
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY1, "G1000_MFD_SOFTKEY1" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY2, "G1000_MFD_SOFTKEY2" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY3, "G1000_MFD_SOFTKEY3" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY4, "G1000_MFD_SOFTKEY4" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY5, "G1000_MFD_SOFTKEY5" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY6, "G1000_MFD_SOFTKEY6" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY7, "G1000_MFD_SOFTKEY7" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY8, "G1000_MFD_SOFTKEY8" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY9, "G1000_MFD_SOFTKEY9" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY10, "G1000_MFD_SOFTKEY10" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY11, "G1000_MFD_SOFTKEY11" },
            { G1000_EVENT_ID.G1000_MFD_SOFTKEY12, "G1000_MFD_SOFTKEY12" },
            { G1000_EVENT_ID.G1000_MFD_DIRECTTO_BUTTON, "G1000_MFD_DIRECTTO_BUTTON" },
            { G1000_EVENT_ID.G1000_MFD_MENU_BUTTON, "G1000_MFD_MENU_BUTTON" },
            { G1000_EVENT_ID.G1000_MFD_FLIGHTPLAN_BUTTON, "G1000_MFD_FLIGHTPLAN_BUTTON" },
            { G1000_EVENT_ID.G1000_MFD_CLEAR_BUTTON, "G1000_MFD_CLEAR_BUTTON" },
            { G1000_EVENT_ID.G1000_MFD_ENTER_BUTTON, "G1000_MFD_ENTER_BUTTON" },
            { G1000_EVENT_ID.G1000_MFD_PROCEDURE_BUTTON, "G1000_MFD_PROCEDURE_BUTTON" },
            { G1000_EVENT_ID.G1000_MFD_GROUP_KNOB_INC, "G1000_MFD_GROUP_KNOB_INC" },
            { G1000_EVENT_ID.G1000_MFD_GROUP_KNOB_DEC, "G1000_MFD_GROUP_KNOB_DEC" },
            { G1000_EVENT_ID.G1000_MFD_PAGE_KNOB_INC, "G1000_MFD_PAGE_KNOB_INC" },
            { G1000_EVENT_ID.G1000_MFD_PAGE_KNOB_DEC, "G1000_MFD_PAGE_KNOB_DEC" },
            { G1000_EVENT_ID.G1000_MFD_CURSOR_BUTTON, "G1000_MFD_CURSOR_BUTTON" },
            { G1000_EVENT_ID.G1000_MFD_ZOOMIN_BUTTON, "G1000_MFD_ZOOMIN_BUTTON" },
            { G1000_EVENT_ID.G1000_MFD_ZOOMOUT_BUTTON, "G1000_MFD_ZOOMOUT_BUTTON" },

            // Autopilot Events
            { G1000_EVENT_ID.AP_MASTER, "AP_MASTER" },
            { G1000_EVENT_ID.AP_HDG_HOLD, "AP_HDG_HOLD" },
            { G1000_EVENT_ID.AP_NAV1_HOLD, "AP_NAV1_HOLD" },
            { G1000_EVENT_ID.AP_APR_HOLD, "AP_APR_HOLD" },
            { G1000_EVENT_ID.AP_ALT_HOLD, "AP_ALT_HOLD" },
            { G1000_EVENT_ID.AP_VS_HOLD, "AP_VS_HOLD" },
            { G1000_EVENT_ID.AP_FLC_HOLD, "FLIGHT_LEVEL_CHANGE" },
            { G1000_EVENT_ID.HDG_BUG_INC, "HEADING_BUG_INC" },
            { G1000_EVENT_ID.HDG_BUG_DEC, "HEADING_BUG_DEC" },
            { G1000_EVENT_ID.ALT_BUG_INC, "AP_ALT_VAR_INC" },
            { G1000_EVENT_ID.ALT_BUG_DEC, "AP_ALT_VAR_DEC" },
            { G1000_EVENT_ID.VS_BUG_INC, "AP_VS_VAR_INC" },
            { G1000_EVENT_ID.VS_BUG_DEC, "AP_VS_VAR_DEC" },
            { G1000_EVENT_ID.FLC_SPEED_INC, "AP_SPD_VAR_INC" },
            { G1000_EVENT_ID.FLC_SPEED_DEC, "AP_SPD_VAR_DEC" },

            // Radios
            { G1000_EVENT_ID.COM1_RADIO_WHOLE_INC, "COM_RADIO_WHOLE_INC" },
            { G1000_EVENT_ID.COM1_RADIO_WHOLE_DEC, "COM_RADIO_WHOLE_DEC" },
            { G1000_EVENT_ID.COM1_RADIO_FRACT_INC, "COM_RADIO_FRACT_INC" },
            { G1000_EVENT_ID.COM1_RADIO_FRACT_DEC, "COM_RADIO_FRACT_DEC" },
            { G1000_EVENT_ID.COM1_RADIO_SWAP, "COM1_RADIO_SWAP" },
            { G1000_EVENT_ID.COM2_RADIO_WHOLE_INC, "COM2_RADIO_WHOLE_INC" },
            { G1000_EVENT_ID.COM2_RADIO_WHOLE_DEC, "COM2_RADIO_WHOLE_DEC" },
            { G1000_EVENT_ID.COM2_RADIO_FRACT_INC, "COM2_RADIO_FRACT_INC" },
            { G1000_EVENT_ID.COM2_RADIO_FRACT_DEC, "COM2_RADIO_FRACT_DEC" },
            { G1000_EVENT_ID.COM2_RADIO_SWAP, "COM2_RADIO_SWAP" },
            { G1000_EVENT_ID.NAV1_RADIO_WHOLE_INC, "NAV1_RADIO_WHOLE_INC" },
            { G1000_EVENT_ID.NAV1_RADIO_WHOLE_DEC, "NAV1_RADIO_WHOLE_DEC" },
            { G1000_EVENT_ID.NAV1_RADIO_FRACT_INC, "NAV1_RADIO_FRACT_INC" },
            { G1000_EVENT_ID.NAV1_RADIO_FRACT_DEC, "NAV1_RADIO_FRACT_DEC" },
            { G1000_EVENT_ID.NAV1_RADIO_SWAP, "NAV1_RADIO_SWAP" },
            { G1000_EVENT_ID.NAV2_RADIO_WHOLE_INC, "NAV2_RADIO_WHOLE_INC" },
            { G1000_EVENT_ID.NAV2_RADIO_WHOLE_DEC, "NAV2_RADIO_WHOLE_DEC" },
            { G1000_EVENT_ID.NAV2_RADIO_FRACT_INC, "NAV2_RADIO_FRACT_INC" },
            { G1000_EVENT_ID.NAV2_RADIO_FRACT_DEC, "NAV2_RADIO_FRACT_DEC" },
            { G1000_EVENT_ID.NAV2_RADIO_SWAP, "NAV2_RADIO_SWAP" },

            // Transponder
            { G1000_EVENT_ID.XPNDR_1_INC, "XPNDR_1_INC" },
            { G1000_EVENT_ID.XPNDR_10_INC, "XPNDR_10_INC" },
            { G1000_EVENT_ID.XPNDR_100_INC, "XPNDR_100_INC" },
            { G1000_EVENT_ID.XPNDR_1000_INC, "XPNDR_1000_INC" },
            { G1000_EVENT_ID.XPNDR_1_DEC, "XPNDR_1_DEC" },
            { G1000_EVENT_ID.XPNDR_10_DEC, "XPNDR_10_DEC" },
            { G1000_EVENT_ID.XPNDR_100_DEC, "XPNDR_100_DEC" },
            { G1000_EVENT_ID.XPNDR_1000_DEC, "XPNDR_1000_DEC" },

            // Electrical
            { G1000_EVENT_ID.MASTER_BATTERY_ON, "MASTER_BATTERY_ON" },
            { G1000_EVENT_ID.MASTER_BATTERY_OFF, "MASTER_BATTERY_OFF" },
            { G1000_EVENT_ID.TOGGLE_MASTER_BATTERY, "TOGGLE_MASTER_BATTERY" },
            { G1000_EVENT_ID.TOGGLE_MASTER_ALTERNATOR, "TOGGLE_MASTER_ALTERNATOR" },
            { G1000_EVENT_ID.TOGGLE_AVIONICS_MASTER, "TOGGLE_AVIONICS_MASTER" },

            // Lights
            { G1000_EVENT_ID.TOGGLE_BEACON_LIGHTS, "TOGGLE_BEACON_LIGHTS" },
            { G1000_EVENT_ID.TOGGLE_LANDING_LIGHTS, "TOGGLE_LANDING_LIGHTS" },
            { G1000_EVENT_ID.TOGGLE_TAXI_LIGHTS, "TOGGLE_TAXI_LIGHTS" },
            { G1000_EVENT_ID.TOGGLE_NAV_LIGHTS, "TOGGLE_NAV_LIGHTS" },
            { G1000_EVENT_ID.TOGGLE_STROBE_LIGHTS, "TOGGLE_STROBE_LIGHTS" },
            { G1000_EVENT_ID.TOGGLE_PANEL_LIGHTS, "TOGGLE_PANEL_LIGHTS" },
            { G1000_EVENT_ID.TOGGLE_CABIN_LIGHTS, "TOGGLE_CABIN_LIGHTS" },

            // Engine
            { G1000_EVENT_ID.TOGGLE_STARTER1, "TOGGLE_STARTER1" },
            { G1000_EVENT_ID.TOGGLE_ELECT_FUEL_PUMP, "TOGGLE_ELECT_FUEL_PUMP" },

            // OBI (Omni Bearing Indicator)
            { G1000_EVENT_ID.VOR1_OBI_INC, "VOR1_OBI_INC" },
            { G1000_EVENT_ID.VOR1_OBI_DEC, "VOR1_OBI_DEC" },
            { G1000_EVENT_ID.VOR2_OBI_INC, "VOR2_OBI_INC" },
            { G1000_EVENT_ID.VOR2_OBI_DEC, "VOR2_OBI_DEC" },

            // Barometer
            { G1000_EVENT_ID.KOHLSMAN_INC, "KOHLSMAN_INC" },
            { G1000_EVENT_ID.KOHLSMAN_DEC, "KOHLSMAN_DEC" }
        };

        /// <summary>
        /// Mapping runs inside the constructor, so every ID is registered before any SendEvent call
        /// can use this instance.
        /// </summary>
        public G1000EventManager(SimConnect simConnect)
        {
            this.simConnect = simConnect;
            MapClientEvents();
        }

        private void MapClientEvents()
        {
            // A null connection skips all registration, and the later sends return early as well.
            if (simConnect == null) return;

            foreach (var mapping in eventMap)
            {
                // Each mapping has its own try block, so one rejected name is logged and the
                // remaining entries are still registered.
                try
                {
                    simConnect.MapClientEventToSimEvent(mapping.Key, mapping.Value);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error mapping event {mapping.Key}: {ex.Message}");
                }
            }
        }

        
        /// <summary>
        /// eventData defaults to 0, which suits button presses that carry no value.
        /// </summary>
        public void SendEvent(G1000_EVENT_ID eventId, uint eventData = 0)
        {
            if (simConnect == null) return;

            try
            {
                // Sent to the user aircraft. With GROUPID_IS_PRIORITY, SimConnect reads the group
                // argument as a priority, so the numeric value of DEFINITIONS.G1000Data is what
                // fills that slot.
                simConnect.TransmitClientEvent(
                    SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    eventId,
                    eventData,
                    DEFINITIONS.G1000Data,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY
                );
            }
            catch (Exception ex)
            {
                // Failures are only logged, so a caller cannot tell whether the event was sent.
                Console.WriteLine($"Error sending G1000 event: {ex.Message}");
            }
        }

        /// <summary>
        /// Converts a received record into a SendEvent call, passing EventParam through as the
        /// event data.
        /// </summary>
        public void ProcessG1000Event(G1000EventData eventData)
        {
            // An EventID of 0 is treated as "no event" and dropped before any cast is made.
            if (eventData.EventID == 0 || simConnect == null) return;

            // The cast does not check the range, so a number outside 1 to 113 reaches SendEvent
            // unchanged as an undefined enum value.
            var eventId = (G1000_EVENT_ID)eventData.EventID;
            SendEvent(eventId, (uint)eventData.EventParam);
        }
    }

    /// <summary>
    /// Smooths incoming aircraft snapshots. Continuous values are blended a fraction of the way
    /// toward the latest target on each step, while discrete states and most control inputs are
    /// copied straight from the target.
    /// </summary>
    public class InterpolationEngine
    {
        /// <summary>
        /// The smoothed state returned by each step. It is replaced by a new object on every
        /// interpolation.
        /// </summary>
        private SimAircraftData currentInterpolated;
        /// <summary>
        /// The latest state received, which is what the smoothed state moves toward.
        /// </summary>
        private SimAircraftData targetData;

        // Smoothing configuration
        private double smoothingStrength = 0.5;
        /// <summary>
        /// With the default strength of 0.5, the per-step fraction is 0.1 on the ground and 0.05 in
        /// the air.
        /// </summary>
        private bool enableSmoothing = true;

        /// <summary>
        /// Calling Reset here ensures both states exist before the first SetTargetState or step.
        /// </summary>
        public InterpolationEngine()
        {
            Reset();
        }

        /// <summary>
        /// Discards the smoothing progress. The next target is snapped to only if the fresh object
        /// reads exactly 0 latitude and 0 longitude.
        /// </summary>
        public void Reset()
        {
            currentInterpolated = new SimAircraftData();
            targetData = new SimAircraftData();
        }

        /// <summary>
        /// Replaces the target. It snaps the smoothed state to the target on the first real
        /// position, or whenever smoothing is off.
        /// </summary>
        public void SetTargetState(SimAircraftData target)
        {
            targetData = target;

            // The && binds tighter than ||, so this reads as (position exactly 0,0) or smoothing
            // disabled. In either case the smoothed state takes the target object itself.
            if (currentInterpolated.Latitude == 0 && currentInterpolated.Longitude == 0 || !enableSmoothing)
            {
                currentInterpolated = target;
            }
        }

        /// <summary>
        /// Turning smoothing off does not reset the current state. It only makes later steps return
        /// the target directly.
        /// </summary>
        public void ConfigureSmoothing(bool enabled, double strength)
        {
            enableSmoothing = enabled;
            // Clamps the strength to the range 0.1 to 1.0. For example, 2.0 becomes 1.0 and 0.05
            // becomes 0.1.
            smoothingStrength = Math.Max(0.1, Math.Min(strength, 1.0));
        }

        /// <summary>
        /// Call once per output tick. Each call closes a fixed fraction of the remaining gap, so
        /// the approach is geometric. With a step of 0.1, a gap of 100 becomes 90, then 81, and
        /// never reaches exactly zero without a snap.
        /// </summary>
        public SimAircraftData PerformInterpolationStep()
        {
            // A target at exactly 0,0 counts as no data yet. The target is returned as is and the
            // smoothed state is left untouched.
            if (!enableSmoothing || (targetData.Latitude == 0 && targetData.Longitude == 0))
            {
                return targetData;
            }

            // OnGround is read as true above 0.5.
            bool isGrounded = targetData.OnGround > 0.5;
            double stepSize;

            if (isGrounded)
            {
                // The ground step runs from 0.02 to 0.2 across the clamped strength range.
                stepSize = smoothingStrength * 0.2;
                // Counted as stationary only when ground speed and both the X and Y body
                // velocities are all under 0.1 in magnitude.
                if (Math.Abs(targetData.GroundSpeed) < 0.1 &&
                    Math.Abs(targetData.VelocityBodyX) < 0.1 &&
                    Math.Abs(targetData.VelocityBodyY) < 0.1)
                {
                    // A stationary aircraft always uses a fixed 0.3, whatever the strength
                    // setting.
                    stepSize = 0.3;
                }
            }
            else
            {
                // The airborne step runs from 0.01 to 0.1, which is half the ground rate for the
                // same strength.
                stepSize = smoothingStrength * 0.1;
            }

            // The grounded flag is passed along so the helper can choose a faster altitude rate
            // and the fixed position rate.
            currentInterpolated = InterpolateAircraftData(
                currentInterpolated,
                targetData,
                stepSize,
                isGrounded
            );

            return currentInterpolated;
        }

        /// <summary>
        /// Reads from the target rather than the smoothed state, so the airspeed reported here is
        /// the latest raw value.
        /// </summary>
        public AirspeedStruct GetCurrentAirspeed()
        {
            return new AirspeedStruct
            {
                AirspeedIndicated = targetData.AirspeedIndicated
            };
        }

        /// <summary>
        /// Builds a new object each time. Any field not assigned below keeps its default value
        /// rather than being copied from either input.
        /// </summary>
        private SimAircraftData InterpolateAircraftData(SimAircraftData current,
            SimAircraftData target, double stepSize, bool onGround)
        {
            SimAircraftData interp = new SimAircraftData();

            // On the ground with near-zero ground speed, latitude and longitude always use 0.3.
            // This holds even if the caller's stepSize differs. Longitude is shifted to 0..360 and
            // back, so LerpAngle crosses the antimeridian the short way.
            if (onGround && Math.Abs(target.GroundSpeed) < 0.1)
            {
                interp.Latitude = LerpVal(current.Latitude, target.Latitude, 0.3);
                interp.Longitude = LerpAngle(current.Longitude + 180, target.Longitude + 180, 0.3) - 180;
            }
            else
            {
                // Worked example of the antimeridian case: 179 and -179 become 359 and 1. The
                // difference of -358 becomes 2, and at t = 0.5 the result is 360, which wraps to
                // 0, and subtracting 180 gives -180.
                interp.Latitude = LerpVal(current.Latitude, target.Latitude, stepSize);
                interp.Longitude = LerpAngle(current.Longitude + 180, target.Longitude + 180, stepSize) - 180;
            }

            if (onGround)
            {
                // Ground altitude uses twice the step. For a stationary aircraft that is 0.6, and
                // for a moving one at most 0.4.
                interp.Altitude = LerpVal(current.Altitude, target.Altitude, stepSize * 2);
            }
            else
            {
                interp.Altitude = LerpVal(current.Altitude, target.Altitude, stepSize);
            }

            // Pitch and bank are blended linearly with no wrap. Only heading goes through
            // LerpAngle, so its result always lies in the range 0 to 360.
            interp.Pitch = LerpVal(current.Pitch, target.Pitch, stepSize);
            interp.Bank = LerpVal(current.Bank, target.Bank, stepSize);
            interp.Heading = LerpAngle(current.Heading, target.Heading, stepSize);

            interp.GroundSpeed = LerpVal(current.GroundSpeed, target.GroundSpeed, stepSize);
            interp.VerticalSpeed = LerpVal(current.VerticalSpeed, target.VerticalSpeed, stepSize);
            interp.AirspeedTrue = LerpVal(current.AirspeedTrue, target.AirspeedTrue, stepSize);
            interp.AirspeedIndicated = LerpVal(current.AirspeedIndicated, target.AirspeedIndicated, stepSize);

            interp.VelocityBodyX = LerpVal(current.VelocityBodyX, target.VelocityBodyX, stepSize);
            interp.VelocityBodyY = LerpVal(current.VelocityBodyY, target.VelocityBodyY, stepSize);
            interp.VelocityBodyZ = LerpVal(current.VelocityBodyZ, target.VelocityBodyZ, stepSize);

            // A discrete flag, so it is copied rather than blended.
            interp.OnGround = target.OnGround;

            // Control surfaces and throttle follow the target with no lag.
            interp.Throttle = target.Throttle;
            interp.Aileron = target.Aileron;
            interp.Elevator = target.Elevator;
            interp.Rudder = target.Rudder;
            // The brakes always blend at a fixed 0.5, independent of the smoothing strength and of
            // being on the ground.
            interp.BrakeLeft = LerpVal(current.BrakeLeft, target.BrakeLeft, 0.5);
            interp.BrakeRight = LerpVal(current.BrakeRight, target.BrakeRight, 0.5);
            interp.ParkingBrake = target.ParkingBrake;

            // Mixture, flaps, gear and the lights are copied directly, so they change in a single
            // step.
            interp.Mixture = target.Mixture;
            interp.Flaps = target.Flaps;
            interp.Gear = target.Gear;

            interp.LightBeacon = target.LightBeacon;
            interp.LightNav = target.LightNav;
            interp.LightStrobe = target.LightStrobe;
            interp.LightTaxi = target.LightTaxi;
            interp.LightLanding = target.LightLanding;

            return interp;
        }

        /// <summary>
        /// There is no clamping. t = 0 returns a, t = 1 returns b, and values outside 0 to 1
        /// extrapolate.
        /// </summary>
        private double LerpVal(double a, double b, double t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Takes the shorter way around the circle. For a = 350, b = 10 and t = 0.5, the difference
        /// of -340 becomes 20, giving 360, which wraps to 0.
        /// </summary>
        private double LerpAngle(double a, double b, double t)
        {
            double diff = b - a;
            // A single ±360 correction is enough only when both inputs lie within one turn of each
            // other. A difference of exactly 180 is left as it is.
            if (diff > 180) diff -= 360;
            else if (diff < -180) diff += 360;

            double result = a + (diff * t);
            // C# % keeps the sign of the dividend. Adding 360 before the second % maps negative
            // results such as -10 to 350.
            return ((result % 360) + 360) % 360;
        }
    }
}
