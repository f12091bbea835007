/*
 * Runs a shared-cockpit window in either host or client mode, wiring the simulator link, the
 * SignalR client and an interpolation engine together. As host, a 50 ms timer asks
 * SimConnectManager for aircraft data and each sample it raises is shown and sent through
 * SignalRClient. As client, samples from the hub become the interpolation engine's target, and a
 * 10 ms timer steps the engine and writes the result back into the simulator. SimConnect messages
 * reach the manager through DefWndProc on the UI thread. Timer and network callbacks run off the
 * UI thread, so label and log updates go through Invoke and the engine is guarded by a lock on
 * itself; any failed start and closing the form go through CleanupConnections.
 */
using System;
using System.Windows.Forms;						// Form, Label, TextBox, Button, MessageBox
using System.Threading.Tasks;					// Task
using System.Timers;							// Timer
using DualLInkNet.Core;							// SimConnectManager, InterpolationEngine
using DualLInkNet.Network;						// SignalRClient
using static DualLInkNet.Aircraft.AircraftDataDefinition;
using DualLInkNet.Models;

namespace DualLInkNet.UI
{
    public class MainForm : Form
    {
        /// <summary>
        /// Recreated on every Host or Join click and nulled by CleanupConnections; timer and
        /// network callbacks on other threads read it, which is why they test it before use.
        /// </summary>
        private SimConnectManager? simConnectManager;
        private SignalRClient? networkClient;
        private InterpolationEngine? interpolationEngine;
        /// <summary>
        /// Both timers are created stopped in the constructor, started by the matching click
        /// handler and stopped only by CleanupConnections.
        /// </summary>
        private System.Timers.Timer? syncTimer;
        private System.Timers.Timer? interpolationTimer;

        // UI controls - initialized in SetupUI()
        private TextBox codeBox = new TextBox();
        /// <summary>
        /// These initial instances are replaced by SetupUI before the form is shown.
        /// </summary>
        private Button hostBtn = new Button();
        private Button joinBtn = new Button();
        private Label statusLabel = new Label();
        private TextBox debugTextBox = new TextBox();
        private CheckBox smoothingCheckbox = new CheckBox();
        private TrackBar smoothingStrengthTrackbar = new TrackBar();

        // Session state
        private string sessionCode = "";
        /// <summary>
        /// Set by the click handlers before ConnectToSimConnect runs, since that method and every
        /// callback branch on it.
        /// </summary>
        private bool isHost = false;

        public MainForm()
        {
            SetupUI();

            // Initialize interpolation engine
            interpolationEngine = new InterpolationEngine();

            // Initialize timers
            syncTimer = new System.Timers.Timer(50); // 20Hz for host data sending
            // AutoReset makes each timer fire repeatedly until stopped instead of once.
            syncTimer.Elapsed += SyncTimer_Elapsed;
            syncTimer.AutoReset = true;

            interpolationTimer = new System.Timers.Timer(10); // 100Hz for interpolation
            interpolationTimer.Elapsed += InterpolationTimer_Elapsed;
            interpolationTimer.AutoReset = true;
        }

        private void SetupUI()
        {
            Text = "MSFS Shared Cockpit";
            Width = 600;
            Height = 500;

            var label = new Label { Text = "Session Code:", Top = 20, Left = 20 };
            codeBox = new TextBox { Top = 45, Left = 20, Width = 200 };

            hostBtn = new Button { Text = "Host Session", Top = 85, Left = 20, Width = 140 };
            joinBtn = new Button { Text = "Join Session", Top = 85, Left = 180, Width = 140 };

            // Smoothing controls
            smoothingCheckbox = new CheckBox { Text = "Enable Smoothing", Top = 130, Left = 20, Checked = true };
            var smoothingLabel = new Label { Text = "Smoothing Strength:", Top = 160, Left = 20 };
            // The 1 to 10 range is scaled to 0.1 to 1.0 in OnSmoothingSettingsChanged.
            smoothingStrengthTrackbar = new TrackBar
            {
                Top = 180,
                Left = 20,
                Width = 200,
                Minimum = 1,
                Maximum = 10,
                Value = 5,
                TickFrequency = 1
            };

            statusLabel = new Label
            {
                Text = "Status: Not connected",
                Top = 210,
                Left = 20,
                Width = 550
            };

            // Debug log box
            debugTextBox = new TextBox
            {
                Top = 240,
                Left = 20,
                Width = 550,
                Height = 200,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true
            };

            // The click handlers catch their own exceptions, so nothing escapes these async
            // lambdas.
            hostBtn.Click += async (s, e) => await OnHostClicked();
            joinBtn.Click += async (s, e) => await OnJoinClicked();
            // Both controls share one handler that reads both values, so either change sends the
            // full smoothing configuration.
            smoothingCheckbox.CheckedChanged += OnSmoothingSettingsChanged;
            smoothingStrengthTrackbar.ValueChanged += OnSmoothingSettingsChanged;

            Controls.Add(label);
            Controls.Add(codeBox);
            Controls.Add(hostBtn);
            Controls.Add(joinBtn);
            Controls.Add(smoothingCheckbox);
            Controls.Add(smoothingLabel);
            Controls.Add(smoothingStrengthTrackbar);
            Controls.Add(statusLabel);
            Controls.Add(debugTextBox);
        }

        private void OnSmoothingSettingsChanged(object? sender, EventArgs e)
        {
            bool enabled = smoothingCheckbox.Checked;
            double strength = smoothingStrengthTrackbar.Value / 10.0; // Convert to 0.1-1.0 scale

            // For example a trackbar value of 5 becomes 0.5 and 10 becomes 1.0.
            interpolationEngine?.ConfigureSmoothing(enabled, strength);
            AppendDebug($"Smoothing {(enabled ? "enabled" : "disabled")} with strength {strength:F1}");
        }

        private void AppendDebug(string message)
        {
            // Called from SignalR, SimConnect and timer threads; Invoke runs the append on the UI
            // thread and blocks the caller until it is done.
            if (InvokeRequired)
            {
                Invoke(() =>
                {
                    debugTextBox.AppendText(message + Environment.NewLine);
                    // Moving the caret to the end and scrolling keeps the newest line visible.
                    debugTextBox.SelectionStart = debugTextBox.Text.Length;
                    debugTextBox.ScrollToCaret();
                });
            }
            else
            {
                debugTextBox.AppendText(message + Environment.NewLine);
                debugTextBox.SelectionStart = debugTextBox.Text.Length;
                debugTextBox.ScrollToCaret();
            }
        }

        private bool ValidateCode()
        {
            if (string.IsNullOrWhiteSpace(codeBox.Text))
            {
                MessageBox.Show("Enter a session code.");
                return false;
            }
            // Normalized the same way SignalRClient does, e.g. " Alpha1 " becomes "alpha1" and is
            // shown as "ALPHA1" in the status label.
            sessionCode = codeBox.Text.Trim().ToLower();
            return true;
        }

        /// <summary>
        /// isHost is set before ConnectToSimConnect because that call decides whether simulator
        /// data is subscribed. The sync timer starts only after ConnectAsync returns, since
        /// ConnectAsync throws on failure; any exception ends in CleanupConnections.
        /// </summary>
        private async Task OnHostClicked()
        {
            try
            {
                if (!ValidateCode()) return;

                isHost = true;
                ConnectToSimConnect();

                // A client left from an earlier click is disposed before it is replaced.
                networkClient?.Dispose();
                networkClient = new SignalRClient();
                networkClient.OnLogMessage += (s, msg) => AppendDebug(msg);
                await networkClient.ConnectAsync(sessionCode, asHost: true);

                // Host starts aircraft data sync
                syncTimer?.Start();

                statusLabel.Text = $"Hosting session '{sessionCode.ToUpper()}'";
                AppendDebug("Host mode activated");
            }
            catch (Exception ex)
            {
                AppendDebug($"Error starting host: {ex.Message}");
                CleanupConnections();
            }
        }

        private async Task OnJoinClicked()
        {
            try
            {
                if (!ValidateCode()) return;

                isHost = false;
                ConnectToSimConnect();
                // The engine is reset before the data handler is attached, so no new sample can
                // arrive during the reset.
                interpolationEngine?.Reset();

                networkClient?.Dispose();
                networkClient = new SignalRClient();
                networkClient.OnLogMessage += (s, msg) => AppendDebug(msg);
                // Attached before connecting so samples sent right after the join already reach
                // the engine.
                networkClient.OnAircraftDataReceived += NetworkClient_OnAircraftDataReceived;

                // Connect first - will throw if failed
                await networkClient.ConnectAsync(sessionCode, asHost: false);

                // Subscribe to G1000 events after connection is established
                networkClient.OnG1000EventReceived += NetworkClient_OnG1000EventReceived;

                // Client starts interpolation timer
                interpolationTimer?.Start();

                statusLabel.Text = $"Joined session '{sessionCode.ToUpper()}' as client";
                AppendDebug("Client mode activated");
            }
            catch (Exception ex)
            {
                AppendDebug($"Error joining session: {ex.Message}");
                CleanupConnections();
            }
        }

        private void NetworkClient_OnG1000EventReceived(object? sender, G1000EventData eventData)
        {
            // Events arrive on a SignalR thread; CleanupConnections can null simConnectManager at
            // any time, even between the check and the call, so the call reads it again.
            if (!isHost && simConnectManager != null)
            {
                simConnectManager?.ProcessG1000Event(eventData);
            }
        }

        private void NetworkClient_OnAircraftDataReceived(object? sender, SimAircraftData data)
        {
            // SignalRClient already drops data in host mode; this check repeats it at the form
            // level.
            if (!isHost)
            {
                // Display received data
                bool onGround = data.OnGround > 0.5;
                // Invoke blocks the SignalR callback until the label is updated on the UI thread.
                Invoke(() =>
                {
                    statusLabel.Text = $"Data: Alt={data.Altitude:F1}, GS={data.GroundSpeed:F1}, {(onGround ? "ON GROUND" : "AIRBORNE")}";
                });

                // Send to interpolation engine, under the lock an interpolation step holds, so a
                // step never reads half of one target and half of the next.
                lock (interpolationEngine!) interpolationEngine.SetTargetState(data);
            }
        }

        /// <summary>
        /// Logs and rethrows, so the calling click handler runs CleanupConnections.
        /// </summary>
        private void ConnectToSimConnect()
        {
            try
            {
                // The window handle is passed so SimConnect can post its messages to this form,
                // handled in DefWndProc. A manager from an earlier click is released first.
                simConnectManager?.Dispose();
                simConnectManager = new SimConnectManager(this.Handle);
                simConnectManager.OnLogMessage += (s, msg) => AppendDebug(msg);

                // Only hosts send data
                if (isHost)
                {
                    // A client instance never subscribes, so its manager raises no data into this
                    // form.
                    simConnectManager.OnAircraftDataReceived += SimConnectManager_OnAircraftDataReceived;
                }

                AppendDebug("Connected to SimConnect");
            }
            catch (Exception ex)
            {
                AppendDebug($"SimConnect connection failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// async void because it is an event handler; SendAircraftDataAsync logs its own send
        /// errors rather than throwing them here.
        /// </summary>
        private async void SimConnectManager_OnAircraftDataReceived(object? sender, SimAircraftData data)
        {
            // networkClient is still null between the SimConnect setup and the client's creation
            // in OnHostClicked, so samples raised then are skipped.
            if (isHost && networkClient != null)
            {
                // Display host data
                bool onGround = data.OnGround > 0.5;
                Invoke(() =>
                {
                    statusLabel.Text = $"Host: Alt={data.Altitude:F1}, GS={data.GroundSpeed:F1}, {(onGround ? "ON GROUND" : "AIRBORNE")}";
                });

                // Send to server
                await networkClient.SendAircraftDataAsync(data);
            }
        }

        private void SyncTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Host only: timer is started in OnHostClicked after ConnectToSimConnect()
            if (isHost && simConnectManager != null)
            {
                simConnectManager?.RequestAircraftData();
            }
        }

        private void InterpolationTimer_Elapsed(object? sender, ElapsedEventArgs e)
        {
            // Client only: timer is started in OnJoinClicked after ConnectToSimConnect(). A tick
            // that finds the previous one still running is skipped.
            if (!isHost && simConnectManager != null && Monitor.TryEnter(interpolationEngine!))
            {
                try
                {
                    // The step, the apply and the airspeed read all run under the one lock, so
                    // they use the same engine state that SetTargetState also locks.
                    var interpolatedData = interpolationEngine!.PerformInterpolationStep();

                    // Apply the interpolated data directly
                    simConnectManager?.ApplyAircraftData(interpolatedData);

                    // Apply smoothed airspeed
                    var smoothedAirspeed = interpolationEngine.GetCurrentAirspeed();
                    simConnectManager?.SetAirspeed(smoothedAirspeed.AirspeedIndicated);
                }
                catch (Exception ex)
                {
                    AppendDebug($"Interpolation error: {ex.Message}");
                }
                finally
                {
                    // Reached only when TryEnter succeeded, because the whole try block sits
                    // inside that condition.
                    Monitor.Exit(interpolationEngine);
                }
            }
        }

        protected override void DefWndProc(ref System.Windows.Forms.Message m)
        {
            if (m.Msg == 0x402 && simConnectManager != null) // WM_USER + 2 (SimConnect message)
            {
                // DefWndProc runs on the UI thread, so SimConnect messages are processed there.
                simConnectManager.ProcessSimConnectMessages();
            }
            else
            {
                base.DefWndProc(ref m);
            }
        }

        /// <summary>
        /// Timers stop first so no new tick starts against a connection being disposed; nulling the
        /// fields makes the callbacks' null checks skip their work.
        /// </summary>
        private void CleanupConnections()
        {
            syncTimer?.Stop();
            interpolationTimer?.Stop();
            simConnectManager?.Dispose();
            simConnectManager = null;
            networkClient?.Dispose();
            networkClient = null;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Runs after the base handling, stopping both timers and disposing the simulator and
            // network connections when the window closes.
            CleanupConnections();
        }
    }
}
