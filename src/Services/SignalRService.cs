/*
 * Wraps one SignalR hub connection for a shared session. ConnectAsync builds the connection,
 * registers three incoming-message handlers, starts it and joins the session. Incoming hub
 * messages are re-raised as C# events. Outgoing calls reuse the session code stored at connect
 * time. ConnectAsync must run first, because every send checks that the connection exists and is
 * connected; when it isn't, the send is skipped. Send failures are reported as OnDebugMessage text
 * instead of being thrown, while failures inside ConnectAsync reach the caller. DisconnectAsync
 * tears the connection down, so a later ConnectAsync starts from scratch.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using DualLInkNet.Models;

namespace DualLInkNet.Services
{
    /// <summary>
    /// Service that handles real-time communication using SignalR
    /// </summary>
    public class SignalRService
    {
        /// <summary>
        /// Null until ConnectAsync runs and set back to null by DisconnectAsync; IsConnected and
        /// every send test its State through the null-conditional operator.
        /// </summary>
        private HubConnection? hubConnection;
        /// <summary>
        /// Sent as the first argument of every hub call; it stays empty until ConnectAsync stores
        /// it.
        /// </summary>
        private string sessionCode = "";
        private bool isHost = false;
        /// <summary>
        /// Only the ControlStatusChanged hub message writes this; TransferControlAsync asks the hub
        /// for a change but does not set it.
        /// </summary>
        private bool hasControl = false;
        
        public event EventHandler<AircraftDataDto>? OnAircraftDataReceived;
        public event EventHandler<bool>? OnControlStatusChanged;
        /// <summary>
        /// Carries status and error text; send failures end up here rather than as exceptions.
        /// </summary>
        public event EventHandler<string>? OnDebugMessage;
        public event EventHandler<LightStatesDto>? OnLightStatesReceived;
        
        /// <summary>
        /// A null connection yields null, which is not equal to Connected, so this is false both
        /// before connecting and after disconnecting.
        /// </summary>
        public bool IsConnected => hubConnection?.State == HubConnectionState.Connected;
        public bool HasControl => hasControl;
        
        /// <summary>
        /// Connect to the SignalR hub
        /// </summary>
        public async Task ConnectAsync(string sessionCode, bool isHost)
        {
            // Stored before the connection is built so later sends use the same session code the
            // hub was joined with.
            this.sessionCode = sessionCode;
            this.isHost = isHost;
            
            // Build the connection
            hubConnection = new HubConnectionBuilder()
                .WithUrl(Environment.GetEnvironmentVariable("SHAREDCOCKPIT_HUB_URL") ?? "https://cockpit-hub.example/sharedcockpithub")
                .Build();
                
            // Register event handlers
            hubConnection.On<bool>("ControlStatusChanged", (hasControlNow) =>
            {
                // The field is set before the events fire, so a handler that reads HasControl sees
                // the new value.
                hasControl = hasControlNow;
                
                OnDebugMessage?.Invoke(this, $"Control status changed: {(hasControlNow ? "You have control" : "You don't have control")}");
                OnControlStatusChanged?.Invoke(this, hasControlNow);
            });
            
            // The DTO is forwarded unchanged; any conversion is left to the subscribers.
            hubConnection.On<AircraftDataDto>("ReceiveAircraftData", (dto) =>
            {
                // Pass the data through to listeners
                OnAircraftDataReceived?.Invoke(this, dto);
            });
            
            // Add a handler specifically for light states
            hubConnection.On<LightStatesDto>("ReceiveLightStates", (lights) =>
            {
                // Log the received states
                OnDebugMessage?.Invoke(this, $"Received lights: B={lights.LightBeacon}, L={lights.LightLanding}, T={lights.LightTaxi}, N={lights.LightNav}, S={lights.LightStrobe}");
                
                // Pass to listeners
                OnLightStatesReceived?.Invoke(this, lights);
            });
            
            // Start the connection
            await hubConnection.StartAsync();
            // Reached only if StartAsync succeeded; an exception from StartAsync or from
            // JoinSession is not caught here and propagates to the caller.
            OnDebugMessage?.Invoke(this, "Connected to hub.");
            
            // Join the session
            await hubConnection.InvokeAsync("JoinSession", sessionCode);
            OnDebugMessage?.Invoke(this, $"Joined session {sessionCode}.");
        }
        
        /// <summary>
        /// Send aircraft data to other clients
        /// </summary>
        public async Task SendAircraftDataAsync(AircraftDataDto dto)
        {
            // SendAsync does not wait for the hub method's result, so only failures raised while
            // sending are caught.
            if (hubConnection?.State == HubConnectionState.Connected)
            {
                try
                {
                    await hubConnection.SendAsync("SendAircraftData", sessionCode, dto);
                }
                catch (Exception ex)
                {
                    OnDebugMessage?.Invoke(this, $"Exception sending data: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Send light states to other clients (compact format with just the 5 toggle states)
        /// </summary>
        public async Task SendLightStatesAsync(double beaconLight, double landingLight, double taxiLight, double navLight, double strobeLight)
        {
            // Any value above 0.5 counts as on. For example, 1.0 becomes true, while 0.5 and 0.0
            // become false.
            if (hubConnection?.State == HubConnectionState.Connected)
            {
                try
                {
                    // Create simple DTO with just the 5 light states as booleans
                    var lightDto = new LightStatesDto
                    {
                        LightBeacon = beaconLight > 0.5,
                        LightLanding = landingLight > 0.5,
                        LightTaxi = taxiLight > 0.5,
                        LightNav = navLight > 0.5,
                        LightStrobe = strobeLight > 0.5
                    };
                    
                    OnDebugMessage?.Invoke(this, $"Sending lights: B={lightDto.LightBeacon}, L={lightDto.LightLanding}, T={lightDto.LightTaxi}, N={lightDto.LightNav}, S={lightDto.LightStrobe}");
                    
                    // Send to hub
                    await hubConnection.InvokeAsync("SendLightStates", sessionCode, lightDto);
                    OnDebugMessage?.Invoke(this, "Light states sent successfully");
                }
                catch (Exception ex)
                {
                    // After a failure, the method waits 100 ms and retries once with an identical
                    // DTO; if the retry also fails, it is only logged.
                    OnDebugMessage?.Invoke(this, $"Exception sending light states: {ex.Message}");
                    
                    // Try one more time after a small delay
                    try
                    {
                        await Task.Delay(100);
                        var lightDto = new LightStatesDto
                        {
                            LightBeacon = beaconLight > 0.5,
                            LightLanding = landingLight > 0.5,
                            LightTaxi = taxiLight > 0.5,
                            LightNav = navLight > 0.5,
                            LightStrobe = strobeLight > 0.5
                        };
                        
                        OnDebugMessage?.Invoke(this, "Retrying light state send...");
                        await hubConnection.InvokeAsync("SendLightStates", sessionCode, lightDto);
                        OnDebugMessage?.Invoke(this, "Light states retry successful");
                    }
                    catch (Exception ex2)
                    {
                        OnDebugMessage?.Invoke(this, $"Light state retry also failed: {ex2.Message}");
                    }
                }
            }
            else
            {
                // This branch is the only visible sign that light states were dropped because
                // there was no connection.
                OnDebugMessage?.Invoke(this, "Cannot send light states - hub not connected");
            }
        }
        
        /// <summary>
        /// Transfer aircraft control to another client or take back control
        /// </summary>
        public async Task TransferControlAsync(bool givingControl)
        {
            // With no else branch, a control request made while disconnected is dropped without
            // any message.
            if (hubConnection?.State == HubConnectionState.Connected)
            {
                try
                {
                    // Debug info about control operation
                    OnDebugMessage?.Invoke(this, $"{(givingControl ? "Giving" : "Taking")} aircraft control...");
                    
                    // The local hasControl stays as it is; the outcome arrives later through the
                    // ControlStatusChanged handler.
                    await hubConnection.InvokeAsync("TransferControl", sessionCode, givingControl);
                }
                catch (Exception ex)
                {
                    OnDebugMessage?.Invoke(this, $"Exception transferring control: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Disconnect from the hub
        /// </summary>
        public async Task DisconnectAsync()
        {
            // When the field is already null, a repeated call does nothing.
            if (hubConnection != null)
            {
                await hubConnection.StopAsync();
                await hubConnection.DisposeAsync();
                // Clearing the field makes IsConnected false and turns the send methods into
                // no-ops until ConnectAsync builds a new connection.
                hubConnection = null;
            }
        }
        
        // Simple DTO for light states
        public class LightStatesDto
        {
            /// <summary>
            /// Each flag is computed by SendLightStatesAsync with the 0.5 threshold, so only on or
            /// off travels over the hub.
            /// </summary>
            public bool LightBeacon { get; set; }
            public bool LightLanding { get; set; }
            public bool LightTaxi { get; set; }
            public bool LightNav { get; set; }
            public bool LightStrobe { get; set; }
        }
    }
} 
