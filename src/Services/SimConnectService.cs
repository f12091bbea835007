/*
 * Wraps one SimConnect connection to the user aircraft. Connect opens it and registers the
 * definitions, and RequestAircraftData asks for a single snapshot. The reply is delivered only
 * when ProcessMessage pumps SimConnect's queue. Each reply updates the shared lights array,
 * raising OnLightStateChanged for every light whose value differs, and then raises
 * OnAircraftDataReceived. SetLights writes the lights alone and records them in that array under
 * the same lock, so a value the program set is not reported back as a switch; every call before
 * Connect or after Dispose does nothing, because simConnect is null.
 */
using System;
using DualLInkNet.Aircraft;
using DualLInkNet.Models;
using Microsoft.FlightSimulator.SimConnect;
using static DualLInkNet.Aircraft.AircraftDataDefinition;

namespace DualLInkNet.Services
{
    /// <summary>
    /// The program's link to the local simulator: reads and writes the user aircraft and reports
    /// each light switched in the sim.
    /// </summary>
    public class SimConnectService : IDisposable
    {
        /// <summary>
        /// Passed to SimConnect as the user message number it posts to windowHandle when a reply is
        /// waiting.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;
        private readonly IntPtr windowHandle;
        private SimConnect? simConnect;

        /// <summary>
        /// Last known light values (beacon, landing, taxi, nav, strobe), from the sim or from
        /// SetLights.
        /// </summary>
        private readonly double[] lights = new double[5];
        /// <summary>
        /// Indexes match lights and LightValues: 0 is beacon and 4 is strobe.
        /// </summary>
        private static readonly string[] LightNames = { "Beacon", "Landing", "Taxi", "Nav", "Strobe" };

        /// <summary>
        /// Both this event and OnLightStateChanged are raised on whichever thread calls
        /// ProcessMessage.
        /// </summary>
        public event EventHandler<SimAircraftData>? OnAircraftDataReceived;
        public event EventHandler<(string lightType, bool isActive)>? OnLightStateChanged;
        public event EventHandler<string>? OnDebugMessage;

        public SimConnectService(IntPtr windowHandle)
        {
            this.windowHandle = windowHandle;
        }

        /// <summary>
        /// Throws when the simulator cannot be reached.
        /// </summary>
        public void Connect()
        {
            // If the constructor throws, simConnect keeps its previous value, so after a failed
            // first Connect the service stays inert.
            simConnect = new SimConnect("SharedCockpit", windowHandle, WM_USER_SIMCONNECT, null, 0);
            AircraftDataDefinition.RegisterDataDefinitions(simConnect);
            simConnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;
            OnDebugMessage?.Invoke(this, "Connected to SimConnect");
        }

        public void RequestAircraftData()
        {
            // PERIOD.ONCE returns one snapshot per call, so a caller must keep calling this to
            // keep the data flowing.
            simConnect?.RequestDataOnSimObject(DATA_REQUESTS.AircraftRequest, DEFINITIONS.AircraftData,
                SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
        }

        public void SetAircraftData(SimAircraftData data)
        {
            // Writes all thirty variables, lights included, in one set.
            simConnect?.SetDataOnSimObject(DEFINITIONS.AircraftData, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_DATA_SET_FLAG.DEFAULT, data);
        }

        /// <summary>
        /// Sets only the five lights. They become the last known values, so the change is not
        /// reported back as a switch made in this sim.
        /// </summary>
        public void SetLights(SimAircraftData data)
        {
            var lightData = new LightStruct
            {
                LightBeacon = data.LightBeacon,
                LightLanding = data.LightLanding,
                LightTaxi = data.LightTaxi,
                LightNav = data.LightNav,
                LightStrobe = data.LightStrobe
            };
            // Setting the sim and recording the values under one lock means a reply handled in
            // between cannot see the new light in the sim while lights still holds the old value,
            // which would report it as a switch.
            lock (lights)
            {
                simConnect?.SetDataOnSimObject(DEFINITIONS.LightData, SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    SIMCONNECT_DATA_SET_FLAG.DEFAULT, lightData);
                LightValues(data).CopyTo(lights, 0);
            }
        }

        public (double beacon, double landing, double taxi, double nav, double strobe) GetCurrentLightStates()
        {
            lock (lights)
            {
                return (lights[0], lights[1], lights[2], lights[3], lights[4]);
            }
        }

        public void ProcessMessage()
        {
            simConnect?.ReceiveMessage();
        }

        private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // Replies to other requests are dropped before they touch lights.
            if (data.dwRequestID != (uint)DATA_REQUESTS.AircraftRequest) return;

            // dwData holds one boxed SimAircraftData, because the request names the AircraftData
            // definition.
            var aircraftData = (SimAircraftData)data.dwData[0];
            double[] values = LightValues(aircraftData);
            lock (lights)
            {
                for (int i = 0; i < lights.Length; i++)
                {
                    // The comparison is exact: any change is reported, while isActive uses the 0.5
                    // threshold. For example, landing going from 0 to 1 reports ("Landing", true)
                    // once, and the next identical reply reports nothing. On the first reply, any
                    // light already on is reported, because lights starts at zero.
                    if (values[i] != lights[i])
                    {
                        lights[i] = values[i];
                        OnLightStateChanged?.Invoke(this, (LightNames[i], values[i] > 0.5));
                    }
                }
            }
            // Raised after the lock is released, when lights already holds this reply's values.
            OnAircraftDataReceived?.Invoke(this, aircraftData);
        }

        private static double[] LightValues(SimAircraftData data)
        {
            return new[] { data.LightBeacon, data.LightLanding, data.LightTaxi, data.LightNav, data.LightStrobe };
        }

        public void Dispose()
        {
            // Setting simConnect to null turns every later call into a no-op, so Dispose may run
            // twice.
            simConnect?.Dispose();
            simConnect = null;
        }
    }
}
