/*
 * Runs a shared-cockpit window that links a local sim connection to a session hub: the side
 * holding control streams its aircraft state, and the other side writes what it receives into its
 * own sim. Host and Join both validate the code, open the sim link (ConnectSim), then the hub link
 * (ConnectToHubAsync). The host then starts a 50 ms sync timer that polls the sim, and the sim's
 * data event forwards each sample to the hub. On the receiving side, the hub data handler stores
 * the newest sample as targetData, and a 10 ms interpolation timer eases currentInterpolated
 * toward it. Control changes from the hub swap these two loops, and a 1 s timer repaints the
 * send/receive indicators from the last-activity timestamps.
 */
using DualLInkNet.Models;
using DualLInkNet.Services;
using DualLInkNet.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Timers;
using System.Drawing;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Linq;
using Timer = System.Timers.Timer;

namespace DualLInkNet
{
    public class MainForm : Form
    {
        /// <summary>
        /// Message id that DefWndProc treats as a sim notification and hands to ProcessMessage
        /// instead of the default window procedure.
        /// </summary>
        private const int WM_USER_SIMCONNECT = 0x402;
        /// <summary>
        /// SetupUI replaces this and the next three instances before adding them to the form, so
        /// handlers and Controls refer to the replacements.
        /// </summary>
        private TextBox codeBox = new TextBox();
        private Button hostBtn = new Button();
        private Button joinBtn = new Button();
        private Label statusLabel = new Label();
        /// <summary>
        /// A System.Timers timer, so Elapsed runs on a pool thread rather than the UI thread. It is
        /// created in the constructor and started only when this side follows.
        /// </summary>
        private Timer interpolationTimer;
        /// <summary>
        /// Created by ConnectSim and replaced on each Host or Join; null until the first attempt.
        /// </summary>
        private SimConnectService? simConnectService;
        /// <summary>
        /// Created by ConnectToHubAsync; a later Host or Join disconnects the old instance and
        /// creates a new one.
        /// </summary>
        private SignalRService? signalRService;
        private AircraftProfileService aircraftProfileService;
        private TextBox debugTextBox = new TextBox();
        private string sessionCode = "";
        /// <summary>
        /// Set by whichever button was pressed and passed to ConnectAsync as the role.
        /// </summary>
        private bool isHost = false;
        /// <summary>
        /// Set true by both ConnectSim and ConnectToHubAsync, so it can be true before the hub is
        /// up; the loops also check IsConnected separately.
        /// </summary>
        private bool connected = false;
        private bool enableSmoothing = true;
        /// <summary>
        /// Trackbar value divided by 10, giving 0.1 to 1.0. The default of 0.5 matches the
        /// trackbar's initial value of 5.
        /// </summary>
        private double smoothingStrength = 0.5;

        /// <summary>
        /// Holds up to MAX_BUFFER_SIZE timestamped samples. It also serves as the lock object that
        /// guards targetData, which is what the interpolation tick actually reads.
        /// </summary>
        private readonly Queue<(SimAircraftData data, DateTime timestamp)> receivedBuffer = new Queue<(SimAircraftData, DateTime)>();
        private const int MAX_BUFFER_SIZE = 10;
        /// <summary>
        /// Reset to 0 on each received packet and by ResetInterpolationState.
        /// </summary>
        private double interpolationFactor = 0.0;
        private const double INTERPOLATION_RATE = 20.0;
        
        private CheckBox smoothingCheckbox = new CheckBox();
        private TrackBar smoothingStrengthTrackbar = new TrackBar();
        
        /// <summary>
        /// Received-packet spacing expressed in interpolation ticks; for example, 50 ms between
        /// packets with a 10 ms timer gives 5.
        /// </summary>
        private int interpolationSteps = 0;
        /// <summary>
        /// Latitude and longitude both 0 here means no fix has been applied yet. The data handler
        /// uses this to apply the first packet directly.
        /// </summary>
        private SimAircraftData lastReceived;
        /// <summary>
        /// The pose written to the sim on each tick; every tick blends from the previous tick's
        /// result.
        /// </summary>
        private SimAircraftData currentInterpolated;
        /// <summary>
        /// Newest received sample. It is written and copied only under the receivedBuffer lock.
        /// </summary>
        private SimAircraftData targetData;
        /// <summary>
        /// Timing of the previous packet, used only to measure packet spacing. It is separate from
        /// lastDataReceivedTime, which feeds the status indicator.
        /// </summary>
        private DateTime lastDataReceiveTime = DateTime.MinValue;
        /// <summary>
        /// Starts at a 50 ms guess and is replaced by the measured gap once a second packet
        /// arrives.
        /// </summary>
        private TimeSpan receiveDelta = TimeSpan.FromMilliseconds(50);
        
        private Label dataStatusLabel;
        private Label lightStatusLabel;
        private Timer? statusUpdateTimer;
        private Timer? syncTimer = null;
        private Button controlTransferButton = new Button();
        /// <summary>
        /// True on the host after connecting, then driven by the hub's control-status event. It
        /// decides whether the sync loop or the interpolation timer runs.
        /// </summary>
        private bool hasControl = false;
        
        /// <summary>
        /// These four timestamps feed UpdateSyncStatus. MinValue yields an age of centuries, so
        /// each indicator starts as inactive.
        /// </summary>
        private DateTime lastDataSentTime = DateTime.MinValue;
        private DateTime lastDataReceivedTime = DateTime.MinValue;
        private DateTime lastLightSentTime = DateTime.MinValue;
        private DateTime lastLightReceivedTime = DateTime.MinValue;
        
        /// <summary>
        /// Designer container; Dispose releases it when set.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        /// <summary>
        /// Builds the controls, then creates both timers. Only the status timer starts here; the
        /// interpolation timer waits for Join or a loss of control.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            SetupUI();
            aircraftProfileService = new AircraftProfileService();
            
            // 10 ms interval; interpolationSteps is derived from this value.
            this.interpolationTimer = new Timer(10);
            this.interpolationTimer.Elapsed += InterpolationTimer_Elapsed;
            this.interpolationTimer.AutoReset = true;
            
            this.statusUpdateTimer = new Timer(1000);
            // UpdateSyncStatus marshals onto the UI thread itself, since this fires on a pool
            // thread.
            this.statusUpdateTimer.Elapsed += (s, e) => UpdateSyncStatus();
            this.statusUpdateTimer.AutoReset = true;
            this.statusUpdateTimer.Start();
            
            this.FormClosing += MainForm_FormClosing;
        }
        
        /// <summary>
        /// Absolute-positioned layout. Setting Width and Height here overrides the client size that
        /// InitializeComponent set just before.
        /// </summary>
        private void SetupUI()
        {
            this.Text = "MSFS Shared Cockpit";
            this.Width = 600;
            this.Height = 650;
            
            var sessionLabel = new Label() { Text = "Session Code:", Top = 20, Left = 20 };
            codeBox = new TextBox() { Top = 45, Left = 20, Width = 200 };
            hostBtn = new Button() { Text = "Host Session", Top = 85, Left = 20, Width = 140 };
            joinBtn = new Button() { Text = "Join Session", Top = 85, Left = 180, Width = 140 };
            // Starts disabled; UpdateControlButton enables it once both the form and the hub
            // report connected.
            controlTransferButton = new Button() { Text = "Give Controls", Top = 85, Left = 340, Width = 140, Enabled = false };
            controlTransferButton.Click += ControlTransferButton_Click;
            
            smoothingCheckbox = new CheckBox() { Text = "Enable Smoothing", Top = 130, Left = 20, Checked = true };
            smoothingCheckbox.CheckedChanged += (s, e) => 
            {
                // Read by both the hub data handler and the interpolation tick. When off, every
                // packet is written to the sim as it arrives and the tick does nothing.
                enableSmoothing = smoothingCheckbox.Checked;
            };
            
            var smoothingLabel = new Label() { Text = "Smoothing Strength:", Top = 160, Left = 20 };
            smoothingStrengthTrackbar = new TrackBar() 
            { 
                Top = 180, Left = 20, Width = 200,
                Minimum = 1, Maximum = 10, Value = 5, TickFrequency = 1
            };
            smoothingStrengthTrackbar.ValueChanged += (s, e) =>
            {
                // Example: value 5 gives 0.5, which the tick turns into 0.05 airborne and 0.1 on
                // the ground.
                smoothingStrength = smoothingStrengthTrackbar.Value / 10.0;
            };
            
            var statusLabelTitle = new Label() { Text = "Connection Status:", Top = 230, Left = 20, Width = 550 };
            statusLabel = new Label() { Text = "Status: Not connected", Top = 250, Left = 20, Width = 550, Height = 40 };
            
            dataStatusLabel = new Label() { 
                Text = "Data Sync: Inactive", 
                Top = 290, Left = 20, 
                Width = 275,
                BackColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle
            };
            
            lightStatusLabel = new Label() { 
                Text = "Light Sync: Inactive", 
                Top = 290, Left = 305, 
                Width = 275,
                BackColor = Color.LightGray,
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle
            };
            
            var debugLabel = new Label() { Text = "Debug Log:", Top = 330, Left = 20, Width = 460 };
            var clearLogBtn = new Button() { Text = "Clear Log", Top = 330, Left = 480, Width = 90, Height = 25 };
            // The lambda reads the debugTextBox field at click time, so it clears the box created
            // further down, not the initializer's instance.
            clearLogBtn.Click += (s, e) => debugTextBox.Clear();
            
            var contextMenu = new ContextMenuStrip();
            var copyMenuItem = new ToolStripMenuItem("Copy");
            copyMenuItem.Click += (s, e) => 
            {
                // Copies the selection if there is one, otherwise the whole log. An empty log is
                // never passed to Clipboard.SetText.
                if (!string.IsNullOrEmpty(debugTextBox.SelectedText))
                    Clipboard.SetText(debugTextBox.SelectedText);
                else if (!string.IsNullOrEmpty(debugTextBox.Text))
                    Clipboard.SetText(debugTextBox.Text);
            };
            contextMenu.Items.Add(copyMenuItem);
            
            // Created after the menu and button handlers that use it; those handlers resolve the
            // field when clicked.
            debugTextBox = new TextBox() { 
                Top = 360, Left = 20, Width = 550, Height = 250,
                Multiline = true, ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                BackColor = Color.Black, ForeColor = Color.LightGreen,
                Font = new Font("Consolas", 9),
                ContextMenuStrip = contextMenu
            };
            
            // A hub that can't be reached throws out of ConnectToHubAsync; it is logged here.
            hostBtn.Click += async (s, e) =>
            {
                try { await OnHostClicked(); }
                catch (Exception ex) { AppendDebug($"Connection failed: {ex.Message}"); }
            };
            joinBtn.Click += async (s, e) =>
            {
                try { await OnJoinClicked(); }
                catch (Exception ex) { AppendDebug($"Connection failed: {ex.Message}"); }
            };
            
            // Only the instances added here are shown; they are the same ones the handlers above
            // were attached to.
            this.Controls.Add(sessionLabel);
            this.Controls.Add(codeBox);
            this.Controls.Add(hostBtn);
            this.Controls.Add(joinBtn);
            this.Controls.Add(controlTransferButton);
            this.Controls.Add(smoothingCheckbox);
            this.Controls.Add(smoothingLabel);
            this.Controls.Add(smoothingStrengthTrackbar);
            this.Controls.Add(statusLabelTitle);
            this.Controls.Add(statusLabel);
            this.Controls.Add(dataStatusLabel);
            this.Controls.Add(lightStatusLabel);
            this.Controls.Add(debugLabel);
            this.Controls.Add(clearLogBtn);
            this.Controls.Add(debugTextBox);
        }

        /// <summary>
        /// Passes the current hasControl as the request: true gives control away, false asks for
        /// it. The button text changes only when the hub later raises OnControlStatusChanged.
        /// </summary>
        private void ControlTransferButton_Click(object? sender, EventArgs e)
        {
            if (signalRService?.IsConnected == true)
            {
                bool giving = hasControl;
                if (giving)
                {
                    AppendDebug("Giving aircraft control...");
                }
                else
                {
                    AppendDebug("Taking aircraft control...");
                }
                
                signalRService.TransferControlAsync(giving);
            }
        }

        /// <summary>
        /// Called from hub event threads as well as the UI thread, so it re-enters itself through
        /// Invoke. The text follows hasControl, and the button is enabled only while both
        /// connections are up.
        /// </summary>
        private void UpdateControlButton()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(UpdateControlButton));
                return;
            }
            
            if (isHost)
            {
                controlTransferButton.Text = hasControl ? "Give Controls" : "Take Controls";
                controlTransferButton.Enabled = connected && signalRService?.IsConnected == true;
            }
            else
            {
                controlTransferButton.Text = hasControl ? "Give Controls" : "Take Controls";
                controlTransferButton.Enabled = connected && signalRService?.IsConnected == true;
            }
        }

        /// <summary>
        /// Callable from timer and hub threads. Off the UI thread it uses Invoke, which blocks the
        /// caller until the line is appended.
        /// </summary>
        private void AppendDebug(string message)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => debugTextBox.AppendText(message + Environment.NewLine)));
            }
            else
            {
                debugTextBox.AppendText(message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Normalises the code to trimmed lowercase, so " AbC " and "abc" reach the same session. A
        /// blank box shows a prompt and stops the connect.
        /// </summary>
        private bool ValidateCode()
        {
            if (string.IsNullOrWhiteSpace(codeBox.Text))
            {
                MessageBox.Show("Enter a session code.");
                return false;
            }
            sessionCode = codeBox.Text.Trim().ToLower();
            return true;
        }

        /// <summary>
        /// The sim link is opened before the hub, and hasControl is set before StartSyncLoop, which
        /// returns at once without control. If the hub connect throws, the remaining steps are
        /// skipped and the click handler logs the error.
        /// </summary>
        private async Task OnHostClicked()
        {
            if (!ValidateCode()) return;
            isHost = true;
            ConnectSim();
            await ConnectToHubAsync();
            
            hasControl = true;
            UpdateControlButton();
            
            StartSyncLoop();
            
            // The await resumed on the UI thread because the click handler started there, so the
            // label is set directly.
            statusLabel.Text = $"Hosting session '{sessionCode.ToUpper()}'";
            AppendDebug("Host mode activated with flight controls.");
        }

        /// <summary>
        /// Follower path: no sync loop is started. The interpolation timer runs and blends received
        /// packets into the sim.
        /// </summary>
        private async Task OnJoinClicked()
        {
            if (!ValidateCode()) return;
            isHost = false;
            ConnectSim();
            await ConnectToHubAsync();
            
            hasControl = false;
            UpdateControlButton();
            
            statusLabel.Text = $"Joined session '{sessionCode.ToUpper()}' as PM";
            AppendDebug("Client mode activated, waiting for aircraft data.");

            interpolationTimer.Start();
            ResetInterpolationState();
        }
        
        /// <summary>
        /// Resetting these to default gives latitude and longitude 0, which the data handler and
        /// the tick both read as "no fix yet". The queue is cleared under its lock because the hub
        /// handler writes to it from another thread.
        /// </summary>
        private void ResetInterpolationState()
        {
            lastReceived = default;
            currentInterpolated = default;
            targetData = default;
            interpolationFactor = 0.0;
            interpolationSteps = 0;
            lock (receivedBuffer)
            {
                receivedBuffer.Clear();
            }
        }

        /// <summary>
        /// A new service is created on each call, after the previous one is disconnected. Handlers
        /// are attached before ConnectAsync so no event raised while connecting is missed.
        /// connected is set only after ConnectAsync completes; if it throws, the exception reaches
        /// the click handler, which logs it.
        /// </summary>
        private async Task ConnectToHubAsync()
        {
            // A repeated Host or Join first closes the previous hub connection before replacing
            // the service.
            if (signalRService != null)
                await signalRService.DisconnectAsync();
            signalRService = new SignalRService();
            
            // Acts on a change of control. Gaining control stops interpolation and starts polling
            // the sim. Losing it tears down the sync timer and restarts interpolation from a clean
            // state. A repeat of the current status only refreshes the button.
            signalRService.OnControlStatusChanged += (s, hasControlNow) =>
            {
                // Captured before overwriting, so the branches below can tell a real transition
                // from a repeat.
                bool wasControlling = hasControl;
                hasControl = hasControlNow;
                
                AppendDebug($"Control status changed: {(hasControlNow ? "You have control" : "You don't have control")}");
                UpdateControlButton();
                
                if (hasControlNow && !wasControlling)
                {
                    interpolationTimer.Stop();
                    AppendDebug("Interpolation stopped - taking control");
                    
                    AppendDebug("Starting sync loop as controller...");
                    StartSyncLoop();
                }
                else if (!hasControlNow && wasControlling)
                {
                    if (syncTimer != null)
                    {
                        AppendDebug("Stopping sync loop as we no longer have control...");
                        // The sync timer's own Elapsed also disposes it once it sees hasControl
                        // false, so either path may get here first.
                        syncTimer?.Stop();
                        syncTimer?.Dispose();
                        syncTimer = null;
                    }
                    
                    // Cleared first so the next packet is applied directly as a fresh fix, rather
                    // than blended from the pose left over from controlling.
                    ResetInterpolationState();
                    interpolationTimer.Start();
                    AppendDebug("Started interpolation timer as follower...");
                }
            };
            
            // Ignored while holding control, since this side is then the source, and when there is
            // no sim service. Otherwise it records timing, queues the sample, updates targetData
            // and recomputes the step count.
            signalRService.OnAircraftDataReceived += (s, dto) =>
            {
                if (!hasControl && simConnectService != null)
                {
                    lastDataReceivedTime = DateTime.Now;
                    
                    SimAircraftData data = DataConversionUtils.ToSimAircraftData(dto);

                    DateTime now = DateTime.Now;
                    // The first packet leaves receiveDelta at its 50 ms default; later packets
                    // replace it with the measured gap.
                    if (lastDataReceiveTime != DateTime.MinValue)
                    {
                        receiveDelta = now - lastDataReceiveTime;
                    }
                    lastDataReceiveTime = now;
                    
                    lock (receivedBuffer)
                    {
                        receivedBuffer.Enqueue((data, now));
                        
                        // Trims the oldest entries; for example, the 11th enqueue leaves 10.
                        while (receivedBuffer.Count > MAX_BUFFER_SIZE)
                            receivedBuffer.Dequeue();
                            
                        targetData = data;
                    }

                    // First fix is applied directly, so smoothing starts from the real pose rather
                    // than from 0,0. With smoothing off, every packet is applied directly.
                    if (!enableSmoothing || (lastReceived.Latitude == 0 && lastReceived.Longitude == 0))
                    {
                        lastReceived = data;
                        currentInterpolated = data;
                        simConnectService.SetAircraftData(data);
                    }
                    
                    // Example: packets 50 ms apart with the 10 ms timer give 5. A 5 ms gap gives
                    // 0, which is raised to 1.
                    interpolationSteps = (int)(receiveDelta.TotalMilliseconds / interpolationTimer.Interval);
                    if (interpolationSteps < 1) interpolationSteps = 1;
                    
                    interpolationFactor = 0;
                    
                    // Invoke rather than BeginInvoke, so this hub callback waits until the label
                    // is updated.
                    Invoke(new Action(() => {
                        // OnGround is a number here and is read as true above 0.5.
                        bool isOnGround = data.OnGround > 0.5;
                        statusLabel.Text = $"Data: Alt={data.Altitude:F1}, GS={data.GroundSpeed:F1}, {(isOnGround ? "ON GROUND" : "AIRBORNE")}";
                    }));
                }
            };
            
            // Applies lights regardless of who holds control. Each bool becomes 1.0 or 0.0 in a
            // fresh SimAircraftData that has only the light fields set, and that object is passed
            // to SetLights.
            signalRService.OnLightStatesReceived += (s, lightStates) =>
            {
                if (simConnectService != null)
                {
                    try
                    {
                        lastLightReceivedTime = DateTime.Now;
                        
                        AppendDebug($"Light states received: B={lightStates.LightBeacon}, L={lightStates.LightLanding}, T={lightStates.LightTaxi}, N={lightStates.LightNav}, S={lightStates.LightStrobe}");
                        
                        // Runs the sim write on a pool thread, so the hub callback returns without
                        // waiting for it. Failures there are caught by the inner catch, not the
                        // outer one.
                        Task.Run(() => {
                            try
                            {
                                SimAircraftData lightData = new SimAircraftData
                                {
                                    LightBeacon = lightStates.LightBeacon ? 1.0 : 0.0,
                                    LightLanding = lightStates.LightLanding ? 1.0 : 0.0,
                                    LightTaxi = lightStates.LightTaxi ? 1.0 : 0.0,
                                    LightNav = lightStates.LightNav ? 1.0 : 0.0,
                                    LightStrobe = lightStates.LightStrobe ? 1.0 : 0.0
                                };
                                
                                simConnectService.SetLights(lightData);
                            }
                            catch (Exception ex)
                            {
                                AppendDebug($"Error applying light states: {ex.Message}");
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        AppendDebug($"Error handling light states: {ex.Message}");
                    }
                }
            };
            
            signalRService.OnDebugMessage += (s, message) =>
            {
                AppendDebug(message);
            };
            
            // connected is set only after this completes, so a failed connect leaves it as
            // ConnectSim left it.
            await signalRService.ConnectAsync(sessionCode, isHost);
            connected = true;

            // Called again now that IsConnected is true, so the control button becomes enabled.
            UpdateControlButton();
        }

        /// <summary>
        /// Disposes any previous sim service and creates a new one bound to this window's handle;
        /// its notifications then arrive through DefWndProc. Failures are shown in a message box
        /// and not rethrown, so Host and Join continue on to the hub connect.
        /// </summary>
        private void ConnectSim()
        {
            try
            {
                simConnectService?.Dispose();
                simConnectService = new SimConnectService(this.Handle);
                
                // Raised by the sim service with aircraft samples. A sample is forwarded to the
                // hub only while this side holds control.
                simConnectService.OnAircraftDataReceived += (s, data) =>
                {
                    if (hasControl && signalRService!.IsConnected)
                    {
                        lastDataSentTime = DateTime.Now;
                        
                        var dto = DataConversionUtils.ToDto(data);
                        
                        bool isOnGround = data.OnGround > 0.5;
                        
                        this.Invoke(new Action(() => {
                            statusLabel.Text = $"Controller: Alt={data.Altitude:F1}, GS={data.GroundSpeed:F1}, {(isOnGround ? "ON GROUND" : "AIRBORNE")}";
                        }));
                        
                        // The send is started without awaiting, so this handler returns right
                        // away.
                        signalRService.SendAircraftDataAsync(dto);
                    }
                };
                
                // Sent whatever the control state. A change to any single light triggers a send of
                // all five current states, so the receiver always gets a full set rather than a
                // delta.
                simConnectService.OnLightStateChanged += (s, lightInfo) =>
                {
                    if (signalRService?.IsConnected == true)
                    {
                        try
                        {
                            lastLightSentTime = DateTime.Now;
                            
                            var (lightType, isActive) = lightInfo;
                            
                            AppendDebug($"Light changed in sim: {lightType}={isActive}");
                            
                            // The snapshot is read on this thread before the send moves to the
                            // pool.
                            var (beacon, landing, taxi, nav, strobe) = simConnectService.GetCurrentLightStates();
                            
                            Task.Run(async () => {
                                try
                                {
                                    await signalRService.SendLightStatesAsync(beacon, landing, taxi, nav, strobe);
                                }
                                catch (Exception ex)
                                {
                                    AppendDebug($"Error sending light states: {ex.Message}");
                                }
                            });
                        }
                        catch (Exception ex)
                        {
                            AppendDebug($"Error handling light state change: {ex.Message}");
                        }
                    }
                };
                
                simConnectService.OnDebugMessage += (s, message) =>
                {
                    AppendDebug(message);
                };
                
                simConnectService.Connect();
                connected = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"SimConnect connection failed: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Does nothing without control. Otherwise it replaces any existing sync timer with a new
        /// one that asks the sim for data every 50 ms. The counters below are locals captured by
        /// this timer's lambda, so each new timer starts with fresh counts.
        /// </summary>
        private void StartSyncLoop()
        {
            if (!hasControl)
                return;
                
            if (syncTimer != null)
            {
                syncTimer.Stop();
                syncTimer.Dispose();
                syncTimer = null;
            }
            
            AppendDebug("Creating new sync timer...");
            
            syncTimer = new System.Timers.Timer(50);
            
            // Counts ticks that were skipped or failed in a row. Skips for a missing sim or
            // network and exceptions all share this count, and it rate-limits the log.
            int consecutiveErrorCount = 0;
            DateTime lastSuccessfulRequest = DateTime.Now;
            
            syncTimer.Elapsed += (s, e) => {
                // Self-stop for the case where control was lost before the control handler
                // disposed this timer.
                if (!hasControl)
                {
                    syncTimer?.Stop();
                    syncTimer?.Dispose();
                    syncTimer = null;
                    AppendDebug("Sync timer stopped - no longer have control");
                    return;
                }
                
                if (simConnectService == null)
                {
                    consecutiveErrorCount++;
                    // Logs on the 20th, 40th and later consecutive misses, which at 50 ms is about
                    // once a second.
                    if (consecutiveErrorCount % 20 == 0) 
                        AppendDebug("SimConnect unavailable - sync paused");
                    return;
                }
                
                if (!connected || signalRService?.IsConnected != true)
                {
                    consecutiveErrorCount++;
                    if (consecutiveErrorCount % 20 == 0) 
                        AppendDebug("Network connection issue - sync paused");
                    return;
                }
                
                try 
                {
                    simConnectService.RequestAircraftData();
                    
                    // Recovery after a streak: the log notes it only if the streak reached 5, then
                    // the counter and any slowed interval are reset.
                    if (consecutiveErrorCount > 0)
                    {
                        if (consecutiveErrorCount >= 5) 
                            AppendDebug("SimConnect communication restored - resuming normal sync");
                        
                        consecutiveErrorCount = 0;
                        
                        if (syncTimer!.Interval > 50)
                        {
                            syncTimer.Interval = 50;
                        }
                    }
                    
                    lastSuccessfulRequest = DateTime.Now;
                }
                catch (Exception ex) 
                {
                    consecutiveErrorCount++;
                    
                    // Fires once per streak. From 50 ms the interval becomes min(75, 200) = 75 ms.
                    if (consecutiveErrorCount == 5)
                    {
                        syncTimer.Interval = Math.Min(syncTimer.Interval * 1.5, 200);
                        AppendDebug("SimConnect errors detected - temporarily reducing sync rate");
                    }
                    
                    // On every 20th consecutive error, if no request has succeeded for over 3 s,
                    // the interval is put back to 50 ms to retry at full rate.
                    if (consecutiveErrorCount % 20 == 0)
                    {
                        if ((DateTime.Now - lastSuccessfulRequest).TotalSeconds > 3 && syncTimer.Interval > 50)
                        {
                            syncTimer.Interval = 50;
                            AppendDebug("Attempting to restore normal sync rate");
                        }
                    }
                    
                    // Logs the 1st, 21st, 41st and later errors of a streak.
                    if (consecutiveErrorCount % 20 == 1) 
                        AppendDebug($"Error in sync loop: {ex.Message}");
                }
            };
            
            syncTimer.Start();
            AppendDebug("Sync loop started.");
        }
        
        /// <summary>
        /// Sim notifications are drained through ProcessMessage and not passed to the base
        /// procedure, and their errors are logged instead of escaping the window procedure. All
        /// other messages go through unchanged.
        /// </summary>
        protected override void DefWndProc(ref Message m)
        {
            if (m.Msg == WM_USER_SIMCONNECT && simConnectService != null)
            {
                try 
                {
                    simConnectService.ProcessMessage();
                }
                catch (Exception ex)
                {
                    AppendDebug($"SimConnect receive error: {ex.Message}");
                }
            }
            else
            {
                base.DefWndProc(ref m);
            }
        }

        /// <summary>
        /// Follower only. Nothing is applied when the sim is missing or smoothing is off; the data
        /// handler then applies each packet as it arrives.
        /// </summary>
        private void InterpolationTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // While holding control, this side's own sim is the source, so there is nothing to
            // blend.
            if (hasControl)
            {
                return;
            }
            
            if (!connected || simConnectService == null)
            {
                return;
            }
            
            if (!enableSmoothing)
            {
                return;
            }
            
            try
            {
                // A target at 0,0 means no data yet (see ResetInterpolationState). It is copied
                // under the lock it is written under, so one step never mixes two packets.
                SimAircraftData target;
                lock (receivedBuffer) target = targetData;
                if (target.Latitude != 0 || target.Longitude != 0)
                {
                    InterpolationUtils.UpdateLightStates(currentInterpolated, target);
                    
                    double smoothingFactor;
                    // Example with strength 0.5: 0.1 on the ground, 0.05 airborne. A stationary
                    // aircraft on the ground uses a fixed 0.3 whatever the strength.
                    bool isOnGround = target.OnGround > 0.5;
                    
                    if (isOnGround) 
                    {
                        smoothingFactor = smoothingStrength * 0.2;
                        
                        // Stationary means ground speed and both body velocities are each below
                        // 0.1 in magnitude.
                        if (Math.Abs(target.GroundSpeed) < 0.1 &&
                            Math.Abs(target.VelocityBodyX) < 0.1 &&
                            Math.Abs(target.VelocityBodyY) < 0.1)
                        {
                            smoothingFactor = 0.3;
                        }
                    }
                    else
                    {
                        smoothingFactor = smoothingStrength * 0.1;
                    }
                    
                    // The result replaces currentInterpolated, so each tick continues from the
                    // previous tick's output; the data handler seeds the first fix.
                    currentInterpolated = InterpolationUtils.InterpolateAircraftData(
                        currentInterpolated, target, smoothingFactor, isOnGround);

                    // Checked again because the control handler can change hasControl on another
                    // thread during this tick.
                    if (!hasControl)
                    {
                        try
                        {
                            simConnectService.SetAircraftData(currentInterpolated);
                        }
                        catch (Exception ex)
                        {
                            AppendDebug($"SimConnect data set error: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppendDebug($"Interpolation error: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Unsubscribes itself and stops all three timers before OnFormClosed disposes the services
        /// they use.
        /// </summary>
        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            this.FormClosing -= MainForm_FormClosing;
            
            statusLabel.Text = "Shutting down...";
            AppendDebug("Application closing - disconnecting from services...");
            
            statusUpdateTimer?.Stop();
            syncTimer?.Stop();
            interpolationTimer?.Stop();
        }
        
        /// <summary>
        /// Disposes the sim service, then starts the hub disconnect on a pool thread, giving it at
        /// most 2 s through Task.WhenAny with a delay.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            
            try
            {
                simConnectService?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error disposing SimConnect: {ex.Message}");
            }
            
            try
            {
                if (signalRService != null)
                {
                    Task.Run(async () => 
                    {
                        try
                        {
                            Task disconnectTask = signalRService.DisconnectAsync();
                            Task timeoutTask = Task.Delay(2000);
                            await Task.WhenAny(disconnectTask, timeoutTask);
                        }
                        catch { }
                    });
                }
            }
            catch { }
            
            // Ends the process with code 0 whatever happened in the steps above.
            Environment.Exit(0);
        }

        /// <summary>
        /// Converts a sample and starts the hub send without awaiting it. Errors from conversion or
        /// from starting the send are logged.
        /// </summary>
        private void SendDataToClients(SimAircraftData data)
        {
            try
            {
                var dto = DataConversionUtils.ToDto(data);
                signalRService?.SendAircraftDataAsync(dto);
            }
            catch (Exception ex)
            {
                LogError("Error sending data to clients: " + ex.Message);
            }
        }

        /// <summary>
        /// Converts a received sample and writes it straight to the sim, with no smoothing.
        /// </summary>
        private void ReceiveDataFromClient(AircraftDataDto dto)
        {
            try
            {
                var data = DataConversionUtils.ToSimAircraftData(dto);
                
                simConnectService?.SetAircraftData(data);
            }
            catch (Exception ex)
            {
                LogError("Error receiving data from client: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefixes the message so errors stand out in the shared debug log.
        /// </summary>
        private void LogError(string message)
        {
            AppendDebug("ERROR: " + message);
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer setup; the 600x500 client size is overridden by SetupUI's Width and Height.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(600, 500);
            this.Name = "MainForm";
            this.Text = "MSFS Shared Cockpit";
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Runs every second from the status timer and marshals onto the UI thread. The data
        /// indicator checks send age when holding control and receive age otherwise, showing green
        /// under 2 s. The light indicator shows green if either direction was active within 5 s.
        /// </summary>
        private void UpdateSyncStatus()
        {
            this.Invoke(new Action(() => {
                TimeSpan dataSendAge = DateTime.Now - lastDataSentTime;
                TimeSpan dataReceiveAge = DateTime.Now - lastDataReceivedTime;
                
                TimeSpan lightSendAge = DateTime.Now - lastLightSentTime;
                TimeSpan lightReceiveAge = DateTime.Now - lastLightReceivedTime;
                
                if (hasControl)
                {
                    if (dataSendAge.TotalSeconds < 2)
                    {
                        dataStatusLabel.Text = "Data Sync: Sending ✓";
                        dataStatusLabel.BackColor = Color.LightGreen;
                    }
                    else
                    {
                        dataStatusLabel.Text = "Data Sync: Not Sending ✗";
                        dataStatusLabel.BackColor = Color.LightCoral;
                    }
                }
                else
                {
                    if (dataReceiveAge.TotalSeconds < 2)
                    {
                        dataStatusLabel.Text = "Data Sync: Receiving ✓";
                        dataStatusLabel.BackColor = Color.LightGreen;
                    }
                    else
                    {
                        dataStatusLabel.Text = "Data Sync: Not Receiving ✗";
                        dataStatusLabel.BackColor = Color.LightCoral;
                    }
                }
                
                if (lightSendAge.TotalSeconds < 5 || lightReceiveAge.TotalSeconds < 5)
                {
                    lightStatusLabel.Text = "Light Sync: Active ✓";
                    lightStatusLabel.BackColor = Color.LightGreen;
                }
                else
                {
                    lightStatusLabel.Text = "Light Sync: Idle";
                    lightStatusLabel.BackColor = Color.LightGray;
                }
            }));
        }
    }
}
