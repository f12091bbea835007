/*
 * Connects to a SignalR hub and relays shared-cockpit traffic for one session, with the host
 * sending aircraft data and G1000 events and a client turning what it receives into .NET events.
 * ConnectAsync must be called first: it stores the normalized session code and role, registers the
 * receive and connection-state handlers, starts the connection and joins the session. Those two
 * stored values are then read by the receive handlers, the reconnect handler and the send methods.
 * Log text is raised through OnLogMessage and never written anywhere directly.
 */
using Microsoft.AspNetCore.SignalR.Client;			// HubConnection
using System;
using System.Threading.Tasks;						// Task
using static DualLInkNet.Aircraft.AircraftDataDefinition;
using DualLInkNet.Models;
using DualLInkNet.Utils;

namespace DualLInkNet.Network
{
    public class SignalRClient : IDisposable
    {
        /// <summary>
        /// Null until ConnectAsync builds it and again after Dispose; the send methods and
        /// IsConnected check for null.
        /// </summary>
        private HubConnection? hubConnection;
        private string sessionCode = "";
        private bool isHost = false;
        /// <summary>
        /// Read once when the type is first used, so changing the environment variable later has no
        /// effect; the literal is used only when the variable is unset.
        /// </summary>
        private static readonly string HUB_URL = Environment.GetEnvironmentVariable("SHAREDCOCKPIT_HUB_URL") ?? "https://signalr-server.example/sharedcockpithub";

        public event EventHandler<SimAircraftData>? OnAircraftDataReceived;
        public event EventHandler<G1000EventData>? OnG1000EventReceived;
        public event EventHandler<string>? OnLogMessage;
        public event EventHandler<bool>? OnConnectionStatusChanged;

        /// <summary>
        /// The code is trimmed and lower-cased, e.g. " Alpha1 " becomes "alpha1", so differently
        /// typed codes join the same session. Empty or whitespace input throws before any
        /// connection is built, and any later failure is logged and rethrown.
        /// </summary>
        public async Task ConnectAsync(string code, bool asHost)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new ArgumentException("Session code cannot be empty");
            }

            sessionCode = code.Trim().ToLower();
            isHost = asHost;

            try
            {
                hubConnection = new HubConnectionBuilder()
                    .WithUrl(HUB_URL)
                    .WithAutomaticReconnect()
                    .Build();

                // Set up event handlers before connecting
                hubConnection.On<AircraftDataDto>("ReceiveAircraftData", (dto) =>
                {
                    // Incoming data is passed on only in client mode; a host instance drops it.
                    if (!isHost)
                    {
                        // The wire DTO is converted back to the simulator structure before
                        // subscribers see it.
                        var data = DataConversionUtils.ToSimAircraftData(dto);
                        OnAircraftDataReceived?.Invoke(this, data);
                    }
                });

                hubConnection.On<G1000EventData>("ReceiveG1000Event", (eventData) =>
                {
                    if (!isHost)
                    {
                        OnG1000EventReceived?.Invoke(this, eventData);
                    }
                });

                // Add connection state change handlers
                hubConnection.Closed += (error) =>
                {
                    // SignalR passes a null error when the connection closes without a fault,
                    // hence the fallback text.
                    LogMessage($"Connection closed: {error?.Message ?? "unknown reason"}");
                    OnConnectionStatusChanged?.Invoke(this, false);
                    return Task.CompletedTask;
                };

                // Only logged: the status event stays unchanged while reconnecting and fires false
                // only once Closed runs.
                hubConnection.Reconnecting += (error) =>
                {
                    LogMessage($"Connection reconnecting: {error?.Message ?? "unknown reason"}");
                    return Task.CompletedTask;
                };

                hubConnection.Reconnected += async (connectionId) =>
                {
                    LogMessage($"Connection restored with ID: {connectionId}");
                    //  Re-join the session after reconnect; connected is reported only once the
                    // session is joined again, and a failed join is logged.
                    try
                    {
                        await hubConnection.InvokeAsync("JoinSession", sessionCode);
                        OnConnectionStatusChanged?.Invoke(this, true);
                    }
                    catch (Exception ex)
                    {
                        LogMessage($"Re-joining session failed: {ex.Message}");
                    }
                };

                // Wait for connection to establish
                await hubConnection.StartAsync();
                LogMessage("Connected to hub");

                // Wait for session to be joined before proceeding
                await hubConnection.InvokeAsync("JoinSession", sessionCode);
                LogMessage($"Joined session {sessionCode} as {(isHost ? "Host" : "Client")}");

                // Connected is reported only after both StartAsync and JoinSession succeed.
                OnConnectionStatusChanged?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                LogMessage($"SignalR connection failed: {ex.Message}");
                // Rethrown after logging so the caller can tear down what it set up before
                // connecting.
                throw;
            }
        }

        /// <summary>
        /// Returns silently unless this instance connected as host. Send errors are logged rather
        /// than thrown, so a periodic caller keeps running after a failed send.
        /// </summary>
        public async Task SendAircraftDataAsync(SimAircraftData data)
        {
            if (!isHost || hubConnection == null) return;

            try
            {
                var dto = DataConversionUtils.ToDto(data);
                await hubConnection.InvokeAsync("SendAircraftData", sessionCode, dto);
            }
            catch (Exception ex)
            {
                LogMessage($"Error sending aircraft data: {ex.Message}");
            }
        }

        /// <summary>
        /// The session code sent is this parameter, which hides the field set by ConnectAsync.
        /// </summary>
        public async Task SendG1000EventAsync(string sessionCode, G1000EventData eventData)
        {
            if (!isHost || hubConnection == null) return;

            try
            {
                await hubConnection.InvokeAsync("SendG1000Event", sessionCode, eventData);
            }
            catch (Exception ex)
            {
                LogMessage($"Error sending G1000 event: {ex.Message}");
            }
        }

        public bool IsConnected()
        {
            // False before ConnectAsync, after Dispose, and while the connection is reconnecting
            // or closed.
            return hubConnection?.State == HubConnectionState.Connected;
        }

        private void LogMessage(string message)
        {
            OnLogMessage?.Invoke(this, message);
        }

        /// <summary>
        /// Blocks until the connection has stopped and been disposed; nulling the field makes a
        /// second Dispose a no-op and makes the send methods return early.
        /// </summary>
        public void Dispose()
        {
            if (hubConnection != null)
            {
                hubConnection.StopAsync().Wait();
                hubConnection.DisposeAsync().AsTask().Wait();
                hubConnection = null;
            }
        }
    }
}
