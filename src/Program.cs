/*
 * Main runs on a single-threaded apartment thread and hands a new LanrevoBootstrapper to
 * ManagedBootstrapperApplication.Run.
 */
using System;
using WixToolset.BootstrapperApplicationApi;

namespace SolneRo.Setup;

static class Program {
    [STAThread]
    static void Main() => ManagedBootstrapperApplication.Run(new LanrevoBootstrapper());
}
