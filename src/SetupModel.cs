/*
 * Holds the setup window's state and turns its requests into events. Install, Repair and Uninstall
 * raise BeginRequested with their action, while Cancel, OpenLog and Launch raise their own events
 * for whatever listens. The listener reports back through Detected, AskRemove, Started and
 * Completed. These set the flags behind the Can* properties and the Status text. Every property
 * change announces all properties at once, so bound controls re-read the derived flags as well.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using WixToolset.BootstrapperApplicationApi;

namespace SolneRo.Setup;

public sealed class SetupModel(bool installed) : INotifyPropertyChanged {
    string installFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SolneRo"), status = "", lastError = "";
    /// <summary>
    /// Both shortcut options start checked; being bool? they can also hold null.
    /// </summary>
    bool? desktopShortcut = true, startWithWindows = true;
    bool installed = installed, busy, noChange, removing, done;
    int progress;
    LaunchAction action;

    public static Version VersionNumber => typeof(SetupModel).Assembly.GetName().Version!;

    // A folder below a drive root, read the same way on every system.
    public static bool ValidInstallFolder(string folder) =>
        folder.Length > 3 && char.IsAsciiLetter(folder[0]) && folder[1..3] == @":\" && folder[3..].Trim().Trim('\\') != ""
        && !folder[3..].Any(c => c < ' ' || "\"<>|:*?/".Contains(c));

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<LaunchAction>? BeginRequested;
    public event Action? CancelRequested, OpenLogRequested, LaunchRequested;

    public string InstallFolder { get => installFolder; set => Set(ref installFolder, value); }
    public bool? DesktopShortcut { get => desktopShortcut; set => Set(ref desktopShortcut, value); }
    public bool? StartWithWindows { get => startWithWindows; set => Set(ref startWithWindows, value); }
    public bool Busy { get => busy; private set => Set(ref busy, value); }
    public int Progress { get => progress; set => Set(ref progress, value); }
    public string Status { get => status; set => Set(ref status, value); }
    public string LastError { get => lastError; set => Set(ref lastError, value); }

    /// <summary>
    /// Idle is false while an action runs, after a successful action, or when a newer version is
    /// installed, and any of these switches off all three action buttons.
    /// </summary>
    bool Idle => !busy && !noChange && !done;
    public bool CanInstall => Idle && !installed && !removing;
    public bool CanRepair => Idle && installed && !removing;
    /// <summary>
    /// After AskRemove, Uninstall is offered even if nothing was detected as installed.
    /// </summary>
    public bool CanUninstall => Idle && (installed || removing);
    /// <summary>
    /// The pattern applies to action alone, so Launch is offered after a successful Install or
    /// Repair but never after Uninstall or Layout.
    /// </summary>
    public bool CanLaunch => !busy && done && action is LaunchAction.Install or LaunchAction.Repair;
    public bool CanClose => !busy;

    public void Install() => BeginRequested?.Invoke(LaunchAction.Install);
    public void Repair() => BeginRequested?.Invoke(LaunchAction.Repair);
    public void Uninstall() => BeginRequested?.Invoke(LaunchAction.Uninstall);
    public void Cancel() => CancelRequested?.Invoke();
    public void OpenLog() => OpenLogRequested?.Invoke();
    public void Launch() => LaunchRequested?.Invoke();

    public void Detected(bool installed, bool noChange, bool upgrade) {
        // These fields bypass Set; the Status assignment below raises the change that refreshes
        // the Can* flags.
        this.installed = installed; this.noChange = noChange;
        Status = noChange ? "A newer version is installed." : installed ? "SolneRo is installed: repair or uninstall it."
            : upgrade ? "Install to upgrade SolneRo." : "Ready to install SolneRo.";
    }

    public void AskRemove() { removing = true; Status = "Remove SolneRo?"; }

    public void Started(LaunchAction action) {
        // Progress and LastError are cleared so nothing from an earlier run shows.
        this.action = action; Busy = true; Progress = 0; LastError = "";
        Status = action switch { LaunchAction.Uninstall => "Removing SolneRo…", LaunchAction.Repair => "Repairing SolneRo…",
            LaunchAction.Layout => "Copying the layout…", _ => "Installing SolneRo…" };
    }

    public void Completed(int status, bool restart) {
        // A negative status leaves done false, so Idle and the action buttons come back for a
        // retry; -2147023293 is shown as "Failed: 0x80070643".
        done = status >= 0; Busy = false;
        Status = status < 0 ? $"Failed: 0x{status:X8}" : restart ? "Done. Restart the computer to finish." : "Done.";
    }

    // A null name announces every property, so the derived Can* ones follow too.
    void Set<T>(ref T field, T value) { field = value; PropertyChanged?.Invoke(this, new(null)); }
}
