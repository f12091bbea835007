using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The simulator stand-in's state files, InterpolationUtils' static state and the one UI thread
// are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DualLInkNet.Tests
{
    /// <summary>
    /// A simulator state file: a copy of the example state, with the variables given set.
    /// </summary>
    public class StateFile
    {
        public static readonly string Root = FindRoot();
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"state-{Guid.NewGuid():N}.txt");

        public StateFile(params (string name, double value)[] values)
        {
            File.Copy(System.IO.Path.Combine(Root, "stubs", "SimConnect", "example-state.txt"), Path);
            Set(values);
        }

        public double this[string name] => double.Parse(Lines()[name], CultureInfo.InvariantCulture);

        public Dictionary<string, string> Lines()
        {
            return File.ReadAllLines(Path).Select(line => line.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        }

        /// <summary>
        /// Edits the file as a person would, swapping it in whole.
        /// </summary>
        public void Set(params (string name, double value)[] values)
        {
            var lines = Lines();
            foreach (var (name, value) in values) lines[name] = value.ToString(CultureInfo.InvariantCulture);
            File.WriteAllLines(Path + ".edit", lines.Select(p => p.Key + "=" + p.Value));
            File.Replace(Path + ".edit", Path, null);
        }

        /// <summary>
        /// Makes the stand-in of the next SimConnect that is opened use this file.
        /// </summary>
        public StateFile Use()
        {
            Environment.SetEnvironmentVariable("SIMCONNECT_STATE", Path);
            return this;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(System.IO.Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    public static class Wait
    {
        public static void Until(Func<bool> condition, string what, int seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited in vain for " + what);
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// One UI thread with a message loop, on which every form of the tests lives.
    /// </summary>
    public static class Ui
    {
        private static readonly Control Marshal = Start();

        public static T Run<T>(Func<T> action) => (T)Marshal.Invoke(action);

        public static void Run(Action action) => Marshal.Invoke(action);

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner);

        public static string Text(Form form, string field) => Run(() => Field<Control>(form, field).Text);

        /// <summary>
        /// Whether the form shows an enabled button with this text.
        /// </summary>
        public static bool Shows(Form form, string button) => Run(() => form.Controls.OfType<Button>().Any(b => b.Text == button && b.Enabled));

        /// <summary>
        /// Types the session code and clicks the button, as a pilot does.
        /// </summary>
        public static void Click(Form form, string button, string code = "")
        {
            Run(() =>
            {
                if (code != "") Field<TextBox>(form, "codeBox").Text = code;
                form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
            });
        }

        private static Control Start()
        {
            Control? marshal = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return marshal!;
        }
    }

    /// <summary>
    /// The hub replacement of stubs/CockpitHub, on a free loopback port; both hub clients of the
    /// program are pointed at it.
    /// </summary>
    public class HubFixture : IDisposable
    {
        private readonly Process hub;

        public HubFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name;
            string dll = Path.Combine(StateFile.Root, "stubs", "CockpitHub", "bin", configuration, "net10.0", "CockpitHub.dll");
            hub = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            })!;
            hub.OutputDataReceived += (s, e) => { };
            hub.BeginOutputReadLine();
            Environment.SetEnvironmentVariable("SHAREDCOCKPIT_HUB_URL", $"http://127.0.0.1:{port}/sharedcockpithub");
            Wait.Until(() => Listening(port), "the hub to listen", 60);
        }

        private static bool Listening(int port)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            hub.Kill();
            hub.WaitForExit();
        }
    }

    [CollectionDefinition("hub")]
    public class HubCollection : ICollectionFixture<HubFixture> { }
}
