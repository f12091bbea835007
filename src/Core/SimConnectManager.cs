/*
 * Connects to Flight Simulator through SimConnect and relays the user aircraft's state in both
 * directions. Callers request a one-shot data snapshot, then pump messages. The reply comes back
 * through the receive handler as an OnAircraftDataReceived event. Writes go straight back to the
 * user aircraft, and G1000 events are handed to a helper that shares the same SimConnect instance.
 */
using System;
using DualLInkNet.Aircraft;
using Microsoft.FlightSimulator.SimConnect;
using static DualLInkNet.Aircraft.AircraftDataDefinition;
using DualLInkNet.Models;

namespace DualLInkNet.Core
{
    public class SimConnectManager : IDisposable
    {
        private SimConnect? simConnect = null;
        /// <summary>
        /// Equal to WM_USER + 2; SimConnect posts this message to the given window when data is
        /// waiting, so the host should call ProcessSimConnectMessages when it sees it.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x0402;
        private bool connected = false;
        private G1000EventManager? g1000EventManager;

        public event EventHandler<SimAircraftData>? OnAircraftDataReceived;
        public event EventHandler<string>? OnLogMessage;

        /// <summary>
        /// The order matters: definitions are registered and the handler attached before connected
        /// is set, and the G1000 helper is built last from the live instance. Any failure is logged
        /// and rethrown, so no half-built manager is returned.
        /// </summary>
        public SimConnectManager(IntPtr windowHandle)
        {
            try
            {
                simConnect = new SimConnect("SharedCockpit", windowHandle, WM_USER_SIMCONNECT, null, 0);
                RegisterDataDefinitions();
                simConnect.OnRecvSimobjectData += SimConnect_OnRecvSimobjectData;
                connected = true;
                LogMessage("Connected to Microsoft Flight Simulator");
                g1000EventManager = new G1000EventManager(simConnect);
            }
            catch (Exception ex)
            {
                LogMessage($"SimConnect connection failed: {ex.Message}");
                throw;
            }
        }
        private void RegisterDataDefinitions()
        {
            if (simConnect == null) return;
            // All data definition registration is centralized in AircraftDataDefinition
            AircraftDataDefinition.RegisterDataDefinitions(simConnect);
        }

        /// <summary>
        /// Dispatches queued SimConnect messages on the calling thread; the receive handler, and so
        /// OnAircraftDataReceived, runs inside this call.
        /// </summary>
        public void ProcessSimConnectMessages()
        {
            if (simConnect != null)
            {
                simConnect.ReceiveMessage();
            }
        }

        /// <summary>
        /// Asks for a single snapshot (PERIOD.ONCE); call again for each new sample. Failures are
        /// only logged, and the result arrives later through ProcessSimConnectMessages.
        /// </summary>
        public void RequestAircraftData()
        {
            if (simConnect == null || !connected) return;
            
            try
            {
                simConnect.RequestDataOnSimObject(DATA_REQUESTS.AircraftRequest, DEFINITIONS.AircraftData, 
                    SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            }
            catch (Exception ex)
            {
                LogMessage($"Error requesting aircraft data: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the whole AircraftData definition onto the user aircraft in one call.
        /// </summary>
        public void ApplyAircraftData(SimAircraftData data)
        {
            if (simConnect == null || !connected) return;
            
            try
            {
                simConnect.SetDataOnSimObject(DEFINITIONS.AircraftData, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, data);
                // Only log errors, not every update
            }
            catch (Exception ex)
            {
                LogMessage($"Error applying aircraft data: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes only the separate AirspeedData definition, so other aircraft fields are left
        /// untouched.
        /// </summary>
        public void SetAirspeed(double airspeed)
        {
            if (simConnect == null || !connected) return;
            
            try
            {
                var airspeedData = new AirspeedStruct
                {
                    AirspeedIndicated = airspeed
                };
                
                simConnect.SetDataOnSimObject(DEFINITIONS.AirspeedData, SimConnect.SIMCONNECT_OBJECT_ID_USER, 
                    SIMCONNECT_DATA_SET_FLAG.DEFAULT, airspeedData);
            }
            catch (Exception ex)
            {
                LogMessage($"Error setting airspeed: {ex.Message}");
            }
        }



        /// <summary>
        /// Both G1000 methods do nothing if the constructor failed before the helper was created.
        /// </summary>
        public void ProcessG1000Event(G1000EventData eventData)
        {
            g1000EventManager?.ProcessG1000Event(eventData);
        }

        public void SendG1000Event(G1000EventManager.G1000_EVENT_ID eventId, uint param = 0)
        {
            g1000EventManager?.SendEvent(eventId, param);
        }

        private void SimConnect_OnRecvSimobjectData(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data)
        {
            // Only replies to the aircraft request are handled; others are ignored.
            if (data.dwRequestID == (uint)DATA_REQUESTS.AircraftRequest)
            {
                try
                {
                    // If the payload is not a SimAircraftData, the cast throws, the error is
                    // logged and no event is raised.
                    var aircraftData = (SimAircraftData)data.dwData[0];
                    OnAircraftDataReceived?.Invoke(this, aircraftData);
                }
                catch (Exception ex)
                {
                    LogMessage($"Error processing SimConnect data: {ex.Message}");
                }
            }
        }

        private void LogMessage(string message)
        {
            OnLogMessage?.Invoke(this, message);
        }

        /// <summary>
        /// Becomes false after Dispose.
        /// </summary>
        public bool IsConnected()
        {
            return connected && simConnect != null;
        }

        /// <summary>
        /// Safe to call more than once, since the instance is nulled after the first call.
        /// </summary>
        public void Dispose()
        {
            if (simConnect != null)
            {
                simConnect.Dispose();
                simConnect = null;
            }
            connected = false;
        }
    }
}
