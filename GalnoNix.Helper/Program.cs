using Avalonia;
using GalnoNix.Core;
using GalnoNix.Core.Pkcs11;
using GalnoNix.Core.Routes;
using GalnoNix.Helper;

// Does this loopback TCP port look usable, or would binding it fail straight away? Nothing is
// listening on it – we bind for a moment and let it go – so no certificate is involved. The helper
// walks options.Ports and needs the first that is free; knowing it before Kestrel does means a busy
// port and a free one end in different places, instead of a busy port being reported as a crash.
static bool PortFree(int p)
{
    try
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, p); l.Start(); l.Stop(); return true;
    }
    catch (System.Net.Sockets.SocketException) { return false; }
}

return Run(args);

int Run(string[] args)
{
    // --dev only matters as a flag; it turns off the single-copy check and is passed on to
    // options.Dev.
    var dev = args.Contains("--dev");
    string?                 dataDirArg = null;
    // Stops one short of the end so a trailing --data-dir without a value is ignored; if the flag
    // appears twice, the last one wins.
    for (var i = 0; i < args.Length - 1; i++) if (args[i] == "--data-dir") dataDirArg = args[i + 1];
    var dataDir = HelperOptions.DataDir(dataDirArg);
    Directory.CreateDirectory(dataDir);
    var logFile = Path.Combine(dataDir, "helper.log");
    void Log(string m)
    {
        var l = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {m}";
        Console.WriteLine(l);
        // Locking the path string serialises appends from the listener, the UI thread and the
        // root-install task, so log lines never interleave in the file.
        lock (logFile) File.AppendAllText(logFile, l + "\n");
    }

    Log($"{HelperHost.Name} {HelperHost.DisplayVersion} start pid {Environment.ProcessId}" +
        (args.Contains("--install-root") ? " --install-root" : "") +
        (AppArgs.FromScheme(args) ? " (tintasign://)" : ""));

    //Options – which routes to wire up
    var options   = HelperOptions.Load(dataDir);
    options.Dev = dev;

    //Own TLS root + server certificate for loopback
    var server = LocalTls.EnsureServerCertificate(dataDir, DateTimeOffset.UtcNow, out var root,
                                                  out var rootIsNew, out var legacyRoot);
    if (legacyRoot is not null)
        // Two roots = two warnings in Keychain/certmgr, and the stale one stays in every system
        // trust store forever. The old root is replaced rather than carried along.
        Log($"old GalnoNix Helper root {legacyRoot.Thumbprint} replaced by a {HelperHost.Name} root");

    //Installation intent has nothing else to do but install the root and exit
    if (args.Contains("--install-root"))
        return RootInstaller.Install(root, dataDir, options, Log, legacyRoot) ? 0 : 3;

    //One copy at a time; --dev is left out of this check.
    if (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
    if (!dev)
    {
        // A build without an assembly version counts as 0.0, so any other copy that answers with a
        // real version is newer than this one.
        var running   = typeof(SingleInstance).Assembly.GetName().Version ?? new(0, 0);
        var others    = SingleInstance.Others();
        // Copies are only probed on the ports when another process exists; with none, the
        // answering list stays empty and no network round trip is made.
        var answering = others.Count == 0 ? new List<Version>() : SingleInstance.Answering(dataDir, options.Ports);
        var decide    = SingleInstance.Decide(running, others.Count, answering);
        if (decide.Exit)
        {
            //A second start means: show the status window of the running copy.
            var shown = ShowSignal.Send(ShowSignal.PipeName(dataDir), TimeSpan.FromSeconds(3));
            Log(SingleInstance.ExitLine(AppArgs.FromScheme(args), shown));
            return 0;
        }
        // This copy replaces older ones only after deciding to stay; the copies it stops are the
        // ones counted before the listener binds a port.
        if (decide.StopOthers)
            SingleInstance.Stop(others, Log);
    }

    //Root into the user's OS trust store - the browser won't open https://localhost
    //without it
    if (rootIsNew)
        _ = Task.Run(() => RootInstaller.Install(root, dataDir, options, Log, legacyRoot));

    var routes = new List<IKeyRoute>();

    //Every PKCS#11/NSS route marshals CK_ULONG: 32 bits in the Windows ABI, 64 bits on Linux and
    //macOS. A mismatch means the assembly was built for the other OS - say it and keep the driver
    //routes off.
    var ulongMatchesOs = Pkcs11Module.CkUlongSize == (OperatingSystem.IsWindows() ? 4 : 8);
    // Only the PKCS#11 and NSS routes depend on CK_ULONG; the store and Keychain routes below are
    // still added.
    if (!ulongMatchesOs) Log($"PKCS#11 ABI mismatch for this OS (wrong build): pkcs11 and nss routes off");

    //Certificate store
    if (options.WindowsStoreEnabled && OperatingSystem.IsWindows())
        routes.Add(new StoreRoute("windows-store",
                                  System.Security.Cryptography.X509Certificates.StoreName.My,
                                  System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser));

    //macOS: native Keychain and CryptoTokenKit routes
    if (options.KeychainEnabled && OperatingSystem.IsMacOS())
        routes.AddRange(MacRoutes.CreateNative());

    //PKCS#11: modules discovered at runtime
    if (options.Pkcs11Enabled && ulongMatchesOs)
        routes.Add(new Pkcs11Route("pkcs11", () => ModuleDiscovery.Pkcs11Sources(options), Log));

    //NSS: a separate route object so that PIN- and prepared-object caches do not clash between
    //the two
    if (options.NssEnabled && ulongMatchesOs)
        routes.Add(new Pkcs11Route("nss", () => ModuleDiscovery.NssSources(options), Log));

    //Confirmation + PIN are native until an Avalonia window exists - it replaces the native
    //one
    var nativeConf         = new NativeConfirmer();
    // Both interfaces start as the same native object, so confirm and PIN can only diverge through
    // the window branch below.
    IConfirmer confirm     = nativeConf;
    IPinPrompt pinPrompt   = nativeConf;
    // The lambda given to TintaUi reads hostRef lazily; it is only filled once the host is built,
    // so the window must not wait on a session before then.
    HelperHost? hostRef    = null;                  //the window reaches the live host through this
    GalnoNix.Ui.TintaUi? ui  = null;

    //A window (Avalonia) wherever there is a desktop: macOS, Windows, Linux.
    //The native confirmer only remains for headless use.
    var graphical = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ||
                    !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ||
                    !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
    // Setting DISPLAY or WAYLAND_DISPLAY is enough for Linux to count as graphical; --no-window
    // forces the native confirmer even on a desktop.
    if (confirm is NativeConfirmer && graphical && !args.Contains("--no-window"))
    {   //the confirmation window needs Avalonia - without it there's no window at all
        // The IPinPrompt is chosen by the same branch: with the window the PIN is asked
        // together with the signer and origin.
        ui = new GalnoNix.Ui.TintaUi(TimeProvider.System, (id, t) => hostRef!.Sessions.WaitAsync(id, t), Log);
        var aconf          = new AvaloniaConfirmer(ui, new GalnoNix.Core.Ui.LastUsedCertificates(dataDir));
        confirm = aconf; pinPrompt = aconf;
    }

    //Windows: a legacy process still running is stopped first
    if (OperatingSystem.IsWindows()) LegacyProcess.Stop(Log);

    //Port and listener
    var port = options.Ports.FirstOrDefault(PortFree);
    // FirstOrDefault yields 0 when no listed port can be bound, so 0 must never be a configured
    // port; exit code 2 is kept separate from the root-install failure code 3.
    if (port == 0) { Log($"no free port in {string.Join(',', options.Ports)}"); return 2; }
    var builder = WebApplication.CreateSlimBuilder(AppArgs.HostArgs(args));   //slim: no hosting/config/log services pulled through the umbrella
    builder.Logging.ClearProviders();                             //no log noise; the log writes to the file itself
    builder.WebHost.ConfigureKestrel(k =>
    {
        k.Limits.MaxRequestBodySize = HelperHost.MaxBody;                      //64 KB limit even on 127.0.0.1
        // The loopback address alone restricts the listener to this machine; the server
        // certificate comes from the helper's own root.
        k.Listen(System.Net.IPAddress.Loopback, port, l => l.UseHttps(server));
    });
    var app  = builder.Build();
    var host = hostRef = new HelperHost(options, routes, confirm, pinPrompt, dataDir, Log);
    host.Map(app);
    // The port file is written only after the port is bound in Kestrel's configuration but before
    // the listener starts, so readers may briefly see a port that is not yet answering.
    File.WriteAllText(Path.Combine(dataDir, "port"), port.ToString());    //window, uninstall
    // pid:port:version, one line. The next copy reads it to decide whether this one must go.
    File.WriteAllText(Path.Combine(dataDir, SingleInstance.InstanceFile),
                      SingleInstance.InstanceLine(Environment.ProcessId, port,
                                                  Version.Parse(HelperHost.Version)));
    Log($"{HelperHost.Name} {HelperHost.DisplayVersion} on https://127.0.0.1:{port} routes={string.Join(",", routes.Select(r => r.Name))} allowList={options.AllowListEnabled} dev={dev}");
    if (ui is null)
    {   //no window: only the listener runs. headless hosts know SIGTERM
        // Without a window, Run blocks until the host stops, so nothing after it runs in headless
        // mode.
        app.Run();
        return 0;
    }

    //Avalonia owns the UI thread; the listener runs in background.
    app.Lifetime.ApplicationStopping.Register(() =>
    {
        //SIGTERM or the tray closes the window; should Avalonia not finish, the process ends
        //after 3 s
        Log("stopping (signal or tray): closing the window");
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Shutdown());
        // The watchdog is armed on every stop; if the window closes in time, the process exits
        // first and the kill never happens.
        _ = Task.Delay(3000).ContinueWith(_ =>
        {
            Log("window did not close in 3 s – process ends");
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        });
    });
    // Start returns once the listener is up, which leaves this thread free for the UI loop.
    app.Start();    //the listener starts now, in the background
    IDisposable? showListener = null;
    void StartUi()
    {
        GalnoNix.Ui.TintaApp.Started = uiApp =>
        {
            // The tray reads and edits the site list under the options lock, because the listener
            // may read the same options concurrently.
            var tray = new GalnoNix.Ui.TrayController(uiApp, new GalnoNix.Ui.TrayHost(HelperHost.DisplayVersion, logFile,
                () => host.Recent.List(),
                () => { lock (options) return GalnoNix.Core.Ui.SiteList.Entries(options); },
                origin =>
                {
                    lock (options)
                    {
                        GalnoNix.Core.Ui.SiteList.Remove(options, origin);
                        options.Save(dataDir);
                    }
                },
                () => ((Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)uiApp.ApplicationLifetime!).Shutdown()), ui);
            // A second start is a request for this copy to put its status window on screen.
            showListener = ShowSignal.Listen(ShowSignal.PipeName(dataDir),
                () => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    Log("second start: status window shown");
                    tray.ShowStatus();
                }),
                Log);
        };
        GalnoNix.Ui.TintaApp.Build().StartWithClassicDesktopLifetime(args);
    }
    // On Windows the loop gets its own STA thread; macOS is AppKit: there the loop stays on the
    // main thread, the only one it can run on.
    if (OperatingSystem.IsWindows())
    {
        var uiThread = new Thread(StartUi);
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        // Join keeps Run from reaching the listener shutdown until the window loop has ended.
        uiThread.Join();
    }
    else StartUi();
    // The show listener is disposed before the listener stops, so a second start arriving late
    // finds no pipe rather than a dead UI.
    showListener?.Dispose();
    app.StopAsync().GetAwaiter().GetResult();   //the window is closed: stop the listener
    return 0;
}
