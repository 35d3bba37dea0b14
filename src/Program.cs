/*
 * Starts the OMT Monitor process: an evaluation check in Main may show a message and exit,
 * otherwise Run warns about missing native libraries, builds the web host and logs its endpoints.
 * A background STA thread hosts a tray icon whose menu opens the web UI or ends the process, and a
 * delayed task opens the browser. BuildApp registers the shared services as singletons and wires
 * CORS, uncached static files, the WebSocket endpoint and the API routes before the host runs on
 * the main thread.
 */
using OMTPlayer.Api;
using OMTPlayer.Hubs;
using OMTPlayer.Services;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using WinFormsApp = System.Windows.Forms.Application;

internal class Program
{
    private static void Main(string[] args)
    {
        // Evaluation period check
        var expiry = new DateTime(2026, 6, 30); // fallback ceiling
        var now = DateTime.UtcNow;
        // Holds the ticks of the most recent launch; it is overwritten on every start that reads
        // it without error.
        var startFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OMTMonitor", ".ts");
        bool expired = false;
        // Checked first, independently of the file, so deleting the file does not skip this test.
        if (now > expiry) expired = true;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(startFile)!);
            if (File.Exists(startFile))
            {
                // A corrupt file throws into the catch, skipping the rewrite below and leaving
                // expired as the clock test set it.
                var stored = long.Parse(File.ReadAllText(startFile).Trim());
                var start = new DateTime(stored, DateTimeKind.Utc);
                if (start > expiry) expired = true;
                // A stored time more than 24 hours ahead of the current clock, e.g. a launch
                // recorded at now plus 48 hours, counts as a rolled-back clock.
                if (stored > now.AddHours(24).Ticks) expired = true; // clock rollback
            }
            File.WriteAllText(startFile, now.Ticks.ToString());
        }
        catch { /* non-critical — can't block startup on file I/O */ }
        if (expired)
        {
            // WinForms setup is repeated here because the tray thread that normally does it has
            // not started yet.
            WinFormsApp.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            WinFormsApp.EnableVisualStyles();
            MessageBox.Show("The evaluation period for OMT Monitor has expired.\n\nPlease contact Zalbeza Labs for a licensed version.", "OMT Monitor — Evaluation Expired", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Environment.Exit(0);
        }

        Run(args);
    }

    internal static void Run(string[] args)
    {
        // Validate OMT libraries before anything else
        var baseDir = AppContext.BaseDirectory;
        var omtDll = Path.Combine(baseDir, "libomtnet.dll");
        var vmxDll = Path.Combine(baseDir, "libvmx.dll");

        // Only a warning; DiscoveryService separately catches the load failure and runs without
        // discovery.
        if (!File.Exists(omtDll) || !File.Exists(vmxDll))
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine();
            Console.WriteLine("  ⚠  WARNING: OMT libraries not found!");
            Console.WriteLine();
            Console.WriteLine("  Expected files in output directory:");
            Console.WriteLine("    " + omtDll);
            Console.WriteLine("    " + vmxDll);
            Console.WriteLine();
            Console.WriteLine("  Download from: https://github.com/openmediatransport/libomtnet/releases");
            Console.WriteLine("  Place them in the libs\\ folder and rebuild, or copy them next to the exe.");
            Console.WriteLine();
            Console.WriteLine("  The server will start in OFFLINE MODE (no OMT source discovery).");
            Console.WriteLine();
            Console.ResetColor();
        }

        // The host is built here but only starts listening at app.Run at the end.
        var app = BuildApp(args);

        var logger = app.Services.GetRequiredService<ILogger<Program>>();
        logger.LogInformation("");
        logger.LogInformation("  ╔═══════════════════════════════════╗");
        logger.LogInformation("  ║     OMT Monitor for Windows       ║");
        logger.LogInformation("  ╚═══════════════════════════════════╝");
        logger.LogInformation("");
        logger.LogInformation("  Web UI:    http://localhost:5280");
        logger.LogInformation("  WebSocket: ws://localhost:5280/ws");
        logger.LogInformation("  REST API:  http://localhost:5280/api/");
        logger.LogInformation("  MJPEG:     http://localhost:5280/api/stream/{{sourceId}}");
        logger.LogInformation("");
        logger.LogInformation("  OMT Protocol: TCP 6400-6600");
        logger.LogInformation("  Discovery:    DNS-SD (UDP 5353)");
        logger.LogInformation("  Codec:        VMX via libvmx.dll");
        logger.LogInformation("  Audio:        WASAPI playback via NAudio");
        logger.LogInformation("");

        // System tray icon — runs on a dedicated STA thread (required by WinForms)
        var trayThread = new Thread(() =>
        {
            WinFormsApp.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            WinFormsApp.EnableVisualStyles();

            // The process's own icon is used when it can be extracted, otherwise the generic
            // application icon.
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            var trayIcon = new NotifyIcon
            {
                Text    = "OMT Monitor — http://localhost:5280",
                Visible = true,
                Icon    = exePath != null
                            ? Icon.ExtractAssociatedIcon(exePath) ?? SystemIcons.Application
                            : SystemIcons.Application,
                ContextMenuStrip = new ContextMenuStrip()
            };

            trayIcon.ContextMenuStrip.Items.Add("Open OMT Monitor", null, (_, _) => OpenBrowser());
            trayIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            trayIcon.ContextMenuStrip.Items.Add("Exit", null, (_, _) =>
            {
                // Hidden before disposal so the icon does not linger in the tray; Environment.Exit
                // then ends the web host as well.
                trayIcon.Visible = false;
                trayIcon.Dispose();
                Environment.Exit(0);
            });

            trayIcon.DoubleClick += (_, _) => OpenBrowser();

            // A message loop without a form keeps this thread alive to deliver tray clicks and
            // menu events.
            WinFormsApp.Run(new ApplicationContext());
        })
        {
            // Background so this thread never holds the process open once the host stops.
            IsBackground = true,
            Name = "TrayThread"
        };
        // WinForms needs a single-threaded apartment, which must be set before Start; the guard
        // limits the call to Windows.
        if (OperatingSystem.IsWindows()) trayThread.SetApartmentState(ApartmentState.STA);
        trayThread.Start();

        // Auto-open browser shortly after startup
        Task.Run(async () =>
        {
            // Delay gives the host started by app.Run time to bind before the browser requests the
            // page.
            await Task.Delay(1500);
            OpenBrowser();
        });

        // Blocks the main thread until the host shuts down.
        app.Run();
    }

    internal static WebApplication BuildApp(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Optional, so a missing file does not stop startup.
        builder.Configuration.AddJsonFile("appsettings.json", optional: true);

        // The same fixed address appears in the banner, the tray text and OpenBrowser, so all must
        // change together.
        builder.WebHost.UseUrls("http://localhost:5280");

        // Singletons: one DiscoveryService, whose polling timer starts when the container first
        // creates it.
        builder.Services.AddSingleton<DiscoveryService>();
        builder.Services.AddSingleton<ReceiverService>();
        builder.Services.AddSingleton<WebSocketHub>();

        // Any origin, method and header is accepted, so pages served elsewhere can call the API.
        builder.Services.AddCors(o => o.AddDefaultPolicy(p => p
            .AllowAnyOrigin()
            .AllowAnyMethod()
            .AllowAnyHeader()));

        var app = builder.Build();

        app.UseCors();

        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = ctx =>
            {
                // Headers ask browsers not to cache the UI files, so they are refetched on each
                // load.
                ctx.Context.Response.Headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
                ctx.Context.Response.Headers["Pragma"] = "no-cache";
            }
        });

        // The server sends keep-alive frames every 30 seconds on open sockets.
        app.UseWebSockets(new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(30)
        });

        app.Map("/ws", async (HttpContext ctx, WebSocketHub hub) =>
        {
            // Plain HTTP requests to this path get 400 instead of an upgrade.
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsync("WebSocket connection required");
                return;
            }

            // The socket is disposed once HandleAsync returns, so the hub must finish the session
            // inside that call.
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await hub.HandleAsync(ctx, ws);
        });

        // API routes are added after the /ws mapping.
        app.MapAllEndpoints();
        return app;
    }

    internal static void OpenBrowser()
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler; any failure is
            // ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName        = "http://localhost:5280",
                UseShellExecute = true
            });
        }
        catch { /* not critical */ }
    }
}
