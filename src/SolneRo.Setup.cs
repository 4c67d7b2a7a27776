/*
 * Drives a WiX Burn bundle through a WPF window: Run builds the model and window, and once the
 * window has a handle it starts detection. The Detect, Plan and Apply callbacks arrive off the UI
 * thread and marshal their UI work through Dispatch. DetectComplete either starts the requested
 * action, asks the user, or ends early. Begin sets engine variables and plans, PlanComplete
 * applies, and ApplyComplete records the exit code that engine.Quit returns when the window
 * closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using WixToolset.BootstrapperApplicationApi;

namespace SolneRo.Setup;

sealed class LanrevoBootstrapper : BootstrapperApplication {
    /// <summary>
    /// Stays unset until the window handle exists; Dispatch blocks engine threads on it so that no
    /// callback touches a window without a dispatcher.
    /// </summary>
    readonly ManualResetEventSlim uiReady = new(false);
    IBootstrapperCommand command = null!;
    SetupModel model = null!;
    SetupWindow window = null!;
    /// <summary>
    /// Detection results: installed means the LanrevoApp package is present, newer means a related
    /// bundle has a higher version, and upgrading means any other related bundle or an uninstall
    /// registry entry was found.
    /// </summary>
    bool installed, newer, upgrading, appUpdate;
    bool updateSucceeded;
    int exitCode;
    /// <summary>
    /// Written on the UI thread and read by engine progress callbacks on other threads, which hand
    /// it back as their Cancel result.
    /// </summary>
    volatile bool cancel;
    LaunchAction action;

    protected override void OnCreate(CreateEventArgs e) {
        base.OnCreate(e);
        command = e.Command;
        appUpdate = IsAppUpdate(command.CommandLine, command.Action);
        DetectPackageComplete += (_,a) => { if(a.PackageId == "LanrevoApp") installed = a.State == PackageState.Present; };
        // A related bundle whose version fails to parse, or is not higher, counts as an upgrade;
        // for example, 1.2 against our 1.3 sets upgrading.
        DetectRelatedBundle += (_,a) => { if(Version.TryParse(a.Version, out var other) && other > SetupModel.VersionNumber) newer = true; else upgrading = true; };
        DetectComplete += (_,a) => Dispatch(() => {
            if(a.Status < 0) { Finish(a.Status); return; }
            // When a newer bundle exists, only layout and uninstall may proceed.
            bool noChange = newer && command.Action is not (LaunchAction.Layout or LaunchAction.Uninstall);
            try {
                bool hasPreviousFolder = engine.ContainsVariable("PreviousInstallFolder");
                string? previousFolder = hasPreviousFolder ? engine.GetVariableString("PreviousInstallFolder") : null;
                using var uninstallKey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\{B03B423C-5734-4FF5-9111-6645AD9E9518}_is1");
                string? folder = uninstallKey?.GetValue("InstallLocation") as string;
                if(folder is not null) {
                    upgrading = true;
                    // The registry location is used only when the engine supplied no previous
                    // folder and the folder passes validation.
                    if(string.IsNullOrWhiteSpace(previousFolder) && SetupModel.ValidInstallFolder(folder)) previousFolder = folder;
                }
                if(!string.IsNullOrWhiteSpace(previousFolder)) model.InstallFolder = previousFolder;
                // Saved options are restored only for an existing install; Registry.GetValue gives
                // null for a missing key, and Convert.ToInt32 turns that into 0, so the shortcut
                // reads as off.
                if(installed || hasPreviousFolder) {
                    model.DesktopShortcut = Convert.ToInt32(Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\SolneRo\Installer","DesktopShortcut",0)) == 1;
                    model.StartWithWindows = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Run","SolneRo",null) is not null;
                }
            } catch(Exception ex) { engine.Log(LogLevel.Verbose, $"No previous MSI folder: {ex.Message}"); }
            // The last argument is true only when an older install was found but the app package
            // itself is absent.
            model.Detected(installed, noChange, upgrading && !installed);
            if(noChange) {
                // Non-full runs end at once with this status, while the full window stays open and
                // shows the model's no-change state.
                if(command.Display != Display.Full) Finish(unchecked((int)0x80070666));
            }
            else if(command.Display != Display.Full || command.Action == LaunchAction.Layout) {
                // Silent, embedded and layout runs start the command-line action without user
                // input.
                Begin(command.Action);
            }
            else if(command.Action == LaunchAction.Uninstall)
                model.AskRemove();
        });
        PlanComplete += (_,a) => Dispatch(() => {
            if(a.Status < 0) Finish(a.Status);
            else engine.Apply(new WindowInteropHelper(window).Handle);
        });
        Progress += (_,a) => { a.Cancel = cancel; Dispatch(() => model.Progress = a.OverallPercentage); };
        CacheAcquireProgress += (_,a) => a.Cancel = cancel;
        ExecuteProgress += (_,a) => a.Cancel = cancel;
        ExecuteFilesInUse += (_,a) => {
            // Any cancel wins; otherwise a Multiple source answers No and every other source
            // answers Ignore.
            a.Result = cancel ? Result.Cancel : a.Source == FilesInUseType.Multiple ? Result.No : Result.Ignore;
            engine.Log(LogLevel.Standard,
                "Files in use detected; keeping unrelated processes running and allowing a deferred replacement if needed.");
        };
        ExecutePackageBegin += (_,_) => Dispatch(() => model.Status =
            action == LaunchAction.Uninstall ? "Removing application files" : "Installing application files");
        Error += (_,a) => { engine.Log(LogLevel.Error,a.ErrorMessage); Dispatch(() => model.LastError=a.ErrorMessage); };
        ApplyComplete += (_,a) => Dispatch(() => {
            bool needsRestart = a.Restart != ApplyRestart.None;
            // A failed status passes through unchanged, while success needing a restart gives 3010
            // and plain success gives 0.
            exitCode = a.Status < 0 ? a.Status : needsRestart ? 3010 : 0;
            model.Completed(a.Status, needsRestart);
            if(appUpdate) {
                updateSucceeded = a.Status >= 0;
                // Launch closes the window on success, and the Closed handler then quits with the
                // exit code set above.
                if(updateSucceeded && !needsRestart) { Launch(); return; }
            }
            if(command.Display != Display.Full) window.Close();
        });
    }

    protected override void Run() {
        var app = new Application();
        model = new SetupModel(false);
        model.BeginRequested += Begin;
        model.CancelRequested += () => { cancel = true; model.Status = "Cancelling. Please wait…"; };
        model.OpenLogRequested += () => { try { Process.Start(new ProcessStartInfo(engine.GetVariableString("WixBundleLog")){ UseShellExecute=true }); } catch(Exception ex) { model.LastError = ex.Message; } };
        model.LaunchRequested += Launch;
        window = new SetupWindow(model);
        window.Closed += (_,_) => {
            // An update that did not finish successfully still starts whatever solnero.exe exists
            // in the install folder.
            if(appUpdate && !updateSucceeded) {
                string exe = Path.Combine(model.InstallFolder,"solnero.exe");
                if(File.Exists(exe)) try { Process.Start(new ProcessStartInfo(exe){UseShellExecute=true}); } catch(Exception ex) { engine.Log(LogLevel.Error,ex.Message); }
            }
            engine.Quit(exitCode);
        };
        // Detection begins only after uiReady is set, so every Dispatch from detect callbacks
        // finds the handle ready.
        window.SourceInitialized += (_,_) => { uiReady.Set(); engine.Detect(); };
        // Hidden runs keep the window alive but invisible, because Dispatch and Apply both need
        // its dispatcher and handle.
        if(command.Display is Display.None or Display.Embedded) {
            window.ShowInTaskbar = false; window.ShowActivated = false; window.Opacity=0; window.WindowState=WindowState.Minimized;
        }
        app.Run(window);
    }

    /// <summary>
    /// BeginInvoke queues the callback rather than waiting for it, so engine threads are not
    /// blocked on UI work.
    /// </summary>
    void Dispatch(Action callback) { uiReady.Wait(); window.Dispatcher.BeginInvoke(callback); }

    void Begin(LaunchAction requested) {
        // Ignored while an action runs, and under a newer bundle except for layout and uninstall.
        if(model.Busy || (newer && requested is not (LaunchAction.Layout or LaunchAction.Uninstall))) return;
        // Any other action, for example Modify, is planned as Install.
        if(requested is not (LaunchAction.Layout or LaunchAction.Uninstall or LaunchAction.Install or LaunchAction.Repair)) requested =
            LaunchAction.Install;
        if(requested is not (LaunchAction.Uninstall or LaunchAction.Layout) && !SetupModel.ValidInstallFolder(model.InstallFolder)) {
            model.LastError = "Choose a local folder below a drive root."; return;
        }
        action = requested; cancel = false;
        if(requested == LaunchAction.Layout && !string.IsNullOrWhiteSpace(command.LayoutDirectory))
            engine.SetVariableString("WixBundleLayoutDirectory",command.LayoutDirectory,false);
        engine.SetVariableString("InstallFolder",model.InstallFolder,false);
        // Anything but false is sent as 1.
        engine.SetVariableNumeric("DesktopShortcut",model.DesktopShortcut!=false ? 1 : 0);
        engine.SetVariableNumeric("StartWithWindows",model.StartWithWindows!=false ? 1 : 0);
        model.Started(requested);
        engine.Plan(requested);
    }

    /// <summary>
    /// Silent and embedded runs, app updates too, close the window; the full window is left to the user.
    /// </summary>
    void Finish(int status) { exitCode=status; model.Completed(status,false); if(command.Display!=Display.Full) window.Close(); }
    void Launch() {
        try {
            Process.Start(new ProcessStartInfo(Path.Combine(model.InstallFolder,"solnero.exe")){UseShellExecute=true});
            window.Close();
        } catch(Exception ex) { model.LastError=ex.Message; }
    }

    /// <summary>
    /// True only for Install or Repair with a space-separated token matching --app-update in any
    /// letter case, for example "/quiet --APP-UPDATE".
    /// </summary>
    internal static bool IsAppUpdate(string commandLine, LaunchAction action) =>
        action is LaunchAction.Install or LaunchAction.Repair && commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Contains("--app-update", StringComparer.OrdinalIgnoreCase);
}
