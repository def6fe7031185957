/*
 * Starts the app. With --shot DIR it only writes screenshots and returns their exit code.
 * Otherwise a named mutex keeps a single instance: a later launch pokes the first one to show its
 * window and exits, while the first wires up ApiClient, BackgroundEngine and MainForm and runs the
 * tray loop.
 */
using Misarex.Pc.Core;

namespace Misarex.Pc.App;

// 시작: --shot DIR 은 스크린샷만, --tray 는 창 없이 트레이로. 한 번에 하나만.
public static class Program {
    /// <summary>
    /// A three-part version such as 1.2.3.
    /// </summary>
    public static readonly string Version = typeof(Program).Assembly.GetName().Version!.ToString(3);

    [STAThread]
    public static int Main(string[] args) {
        var shot = Array.IndexOf(args, "--shot");
        // Checked before the mutex, so screenshots can run even while another instance is live.
        if (shot >= 0 && shot + 1 < args.Length) return Screenshot.Run(args[shot + 1]);

        using var mutex = new Mutex(true, "FentaNor.SingleInstance", out var first);
        if (!first) {
            SingleInstance.PokeExisting();
            return 0;
        }
        Application.EnableVisualStyles();
        var statePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaNor", "state.json");
        var api = new ApiClient(new HttpClient(), BackgroundEngine.Load(statePath).ServerOverride, Version);
        var engine = new BackgroundEngine(statePath, api, new ListenerSource());
        var form = new MainForm(engine);
        engine.Start();
        Application.Run(new TrayContext(form, showNow: !args.Contains("--tray")));
        return 0;
    }
}
