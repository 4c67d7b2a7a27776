// Stand-in for WixToolset.BootstrapperApplicationApi (WiX v5) and for Burn, the engine that hosts the setup; neither
// can be had here. Only what the setup calls. Its engine finds the bundle's one package absent and installs nothing.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace WixToolset.BootstrapperApplicationApi;

public enum LaunchAction { Layout, Uninstall, Install, Repair }
public enum Display { Embedded, None, Passive, Full }
public enum PackageState { Absent, Present }
public enum LogLevel { Error, Standard, Verbose }
public enum Result { Ignore, No, Cancel }
public enum FilesInUseType { Multiple }
public enum ApplyRestart { None }

public interface IBootstrapperCommand {
    LaunchAction Action { get; }
    Display Display { get; }
    string CommandLine { get; }
    string? LayoutDirectory { get; }
}

public interface IEngine {
    bool ContainsVariable(string name);
    string GetVariableString(string name);
    void SetVariableString(string name, string value, bool formatted);
    void SetVariableNumeric(string name, long value);
    void Log(LogLevel level, string message);
    void Detect();
    void Plan(LaunchAction action);
    void Apply(IntPtr hwndParent);
    void Quit(int exitCode);
}

public class CreateEventArgs(IEngine engine, IBootstrapperCommand command) : EventArgs { public IEngine Engine => engine; public IBootstrapperCommand Command => command; }
public class DetectPackageCompleteEventArgs : EventArgs { public string PackageId { get; init; } = ""; public PackageState State { get; init; } }
public class DetectRelatedBundleEventArgs : EventArgs { public string Version { get; init; } = ""; }
public class StatusEventArgs : EventArgs { public int Status { get; init; } }
public class ApplyCompleteEventArgs : StatusEventArgs { public ApplyRestart Restart { get; init; } }
public class ProgressEventArgs : CancelEventArgs { public int OverallPercentage { get; init; } }
public class ExecuteFilesInUseEventArgs : EventArgs { public FilesInUseType Source { get; init; } public Result Result { get; set; } }
public class ErrorEventArgs : EventArgs { public string ErrorMessage { get; init; } = ""; }

public abstract class BootstrapperApplication {
    protected IEngine engine = null!;
    public event EventHandler<DetectPackageCompleteEventArgs>? DetectPackageComplete;
    public event EventHandler<DetectRelatedBundleEventArgs>? DetectRelatedBundle;
    public event EventHandler<StatusEventArgs>? DetectComplete, PlanComplete;
    public event EventHandler<ProgressEventArgs>? Progress;
    public event EventHandler<CancelEventArgs>? CacheAcquireProgress, ExecuteProgress;
    public event EventHandler<ExecuteFilesInUseEventArgs>? ExecuteFilesInUse;
    public event EventHandler? ExecutePackageBegin;
    public event EventHandler<ErrorEventArgs>? Error;
    public event EventHandler<ApplyCompleteEventArgs>? ApplyComplete;

    protected virtual void OnCreate(CreateEventArgs e) => engine = e.Engine;
    protected abstract void Run();
    internal void Start(CreateEventArgs e) { OnCreate(e); Run(); }

    // Burn's part: Detect, Plan and Apply answer on a thread of their own.
    internal sealed class Engine(BootstrapperApplication app) : IEngine {
        readonly ConcurrentDictionary<string,string> variables = new() {
            ["WixBundleLog"] = Path.Combine(Path.GetTempPath(), $"SolneRo.Setup_{DateTime.Now:yyyyMMddHHmmss}.log") };

        public bool ContainsVariable(string name) => variables.ContainsKey(name);
        public string GetVariableString(string name) => variables[name];
        public void SetVariableString(string name, string value, bool formatted) => variables[name] = value;
        public void SetVariableNumeric(string name, long value) => variables[name] = value.ToString();
        public void Log(LogLevel level, string message) {
            lock(this) File.AppendAllText(variables["WixBundleLog"], $"{DateTime.Now:HH:mm:ss} {level}: {message}{Environment.NewLine}");
        }

        /// <summary>
        /// Detect here always reports LanrevoApp absent and never raises DetectRelatedBundle,
        /// unlike Burn, which detects the machine's actual package state and related bundles.
        /// </summary>
        public void Detect() => Task.Run(() => {
            Log(LogLevel.Standard, "Detect: LanrevoApp absent.");
            app.DetectPackageComplete?.Invoke(app, new() { PackageId = "LanrevoApp", State = PackageState.Absent });
            app.DetectComplete?.Invoke(app, new());
        });
        public void Plan(LaunchAction action) => Task.Run(() => { Log(LogLevel.Standard, $"Plan: {action}."); app.PlanComplete?.Invoke(app, new()); });
        /// <summary>
        /// Apply here only steps Progress from 0 to 100 in tens, 100 ms apart, and never raises
        /// Error or ExecuteFilesInUse, which Burn raises when a package fails or its files are in
        /// use.
        /// </summary>
        public void Apply(IntPtr hwndParent) => Task.Run(() => {
            app.ExecutePackageBegin?.Invoke(app, EventArgs.Empty);
            int status = 0;
            for(int percent = 0; percent <= 100; percent += 10) {
                if(Cancelled(app.Progress, new() { OverallPercentage = percent }) || Cancelled(app.CacheAcquireProgress, new())
                    || Cancelled(app.ExecuteProgress, new())) { status = unchecked((int)0x80070642); break; }
                Thread.Sleep(100);
            }
            Log(LogLevel.Standard, $"Apply: complete, 0x{status:X8}.");
            app.ApplyComplete?.Invoke(app, new() { Status = status, Restart = ApplyRestart.None });
        });
        /// <summary>
        /// Quit here only logs and sets the process exit code, whereas in Burn it ends the engine's
        /// session.
        /// </summary>
        public void Quit(int exitCode) { Log(LogLevel.Standard, $"Quit: {exitCode}."); Environment.ExitCode = exitCode; }

        bool Cancelled<T>(EventHandler<T>? handler, T args) where T : CancelEventArgs { handler?.Invoke(app, args); return args.Cancel; }
    }
}

// The host's part: Burn's switches from the process's command line, then the engine and the application.
public static class ManagedBootstrapperApplication {
    public static void Run(BootstrapperApplication application) {
        string[] args = Environment.GetCommandLineArgs()[1..];
        var action = LaunchAction.Install; var display = Display.Full; string? layout = null;
        for(int i = 0; i < args.Length; i++) switch(args[i].ToLowerInvariant()) {
            case "-quiet" or "-silent": display = Display.None; break;
            case "-passive": display = Display.Passive; break;
            case "-uninstall": action = LaunchAction.Uninstall; break;
            case "-repair": action = LaunchAction.Repair; break;
            case "-layout": action = LaunchAction.Layout; if(i + 1 < args.Length && !args[i + 1].StartsWith('-')) layout = args[++i]; break;
        }
        var command = new Command(action, display, string.Join(' ', args), layout);
        application.Start(new CreateEventArgs(new BootstrapperApplication.Engine(application), command));
    }

    sealed record Command(LaunchAction Action, Display Display, string CommandLine, string? LayoutDirectory) : IBootstrapperCommand;
}
