/*
 * xUnit tests that drive plain SetupModel instances, with no window or engine attached, and the
 * static LanrevoBootstrapper.IsAppUpdate. They feed the model the same reports the bootstrapper
 * would send and check which of Install, Repair, Uninstall, Launch and Close the Can* flags then
 * allow. They also check the status texts, the folder rule and that each request raises its event.
 */
using System.Collections.Generic;
using WixToolset.BootstrapperApplicationApi;
using Xunit;

namespace SolneRo.Setup.Tests;

public class SetupModelTests {
    [Fact]
    public void ValidInstallFolderTakesOnlyALocalFolderBelowADriveRoot() {
        Assert.True(SetupModel.ValidInstallFolder(@"C:\Program Files\SolneRo"));
        // Each case breaks a different part of the rule: no drive letter, a share path, nothing
        // below the root, no backslash after the colon, a forbidden pipe, and a real tab character
        // below the space.
        foreach(var folder in new[] { "", "SolneRo", @"\\server\share\SolneRo", @"C:\", "C:SolneRo", "/opt/solnero", @"C:\a|b", "C:\\a\tb" })
            Assert.False(SetupModel.ValidInstallFolder(folder), folder);
    }

    [Fact]
    public void RequestsRaiseTheirEvents() {
        var model = new SetupModel(false); var raised = new List<string>();
        model.BeginRequested += a => raised.Add(a.ToString());
        model.CancelRequested += () => raised.Add("Cancel");
        model.OpenLogRequested += () => raised.Add("OpenLog");
        model.LaunchRequested += () => raised.Add("Launch");
        model.Install(); model.Repair(); model.Uninstall(); model.Cancel(); model.OpenLog(); model.Launch();
        Assert.Equal(["Install", "Repair", "Uninstall", "Cancel", "OpenLog", "Launch"], raised);
    }

    [Fact]
    public void DetectedAndAskRemoveOfferTheActionsThatFit() {
        var model = new SetupModel(false);
        // The arguments are installed false, noChange false and upgrade true, so only Install is
        // offered and the upgrade text shows.
        model.Detected(false, false, true);
        Assert.True(model.CanInstall); Assert.False(model.CanRepair || model.CanUninstall); Assert.Contains("upgrade", model.Status);
        model.Detected(true, false, false);
        Assert.False(model.CanInstall); Assert.True(model.CanRepair && model.CanUninstall);
        // noChange makes Idle false, which turns off every action even though the product is
        // installed.
        model.Detected(true, true, false);
        Assert.False(model.CanInstall || model.CanRepair || model.CanUninstall); Assert.Contains("newer", model.Status);
        model = new SetupModel(false);
        // This is a fresh model that was never installed, so removing alone is what keeps
        // Uninstall offered.
        model.AskRemove();
        Assert.False(model.CanInstall || model.CanRepair); Assert.True(model.CanUninstall && model.CanClose);
    }

    [Fact]
    public void StartedAndCompletedMoveBusyAndTheTexts() {
        var model = new SetupModel(false); var changes = 0;
        model.PropertyChanged += (_, _) => changes++;
        model.Detected(false, false, false); model.LastError = "old"; model.Progress = 40;
        model.Started(LaunchAction.Install);
        Assert.True(model.Busy); Assert.False(model.CanInstall || model.CanClose); Assert.Equal(0, model.Progress); Assert.Equal("", model.LastError);
        // A failed run leaves done false, so CanInstall returns and CanLaunch stays off.
        model.Completed(unchecked((int)0x80070643), false);
        Assert.False(model.Busy); Assert.Contains("0x80070643", model.Status); Assert.False(model.CanLaunch); Assert.True(model.CanInstall);
        // A successful Install sets done, which ends Idle, so Install is off while Launch is on.
        model.Started(LaunchAction.Install); model.Completed(0, true);
        Assert.Contains("Restart", model.Status); Assert.True(model.CanLaunch); Assert.False(model.CanInstall);
        // done is still true, but the action is now Uninstall, so Launch is not offered.
        model.Started(LaunchAction.Uninstall); model.Completed(0, false);
        Assert.False(model.CanLaunch); Assert.True(changes > 0);
    }

    [Fact]
    public void AppUpdateCountsForInstallAndRepairOnly() {
        // These asserts expect the switch to match in any case and position, to count for Install
        // and Repair only, and not to match the longer --app-updates.
        Assert.True(LanrevoBootstrapper.IsAppUpdate("-passive --APP-UPDATE", LaunchAction.Install));
        Assert.True(LanrevoBootstrapper.IsAppUpdate("--app-update", LaunchAction.Repair));
        Assert.False(LanrevoBootstrapper.IsAppUpdate("--app-update", LaunchAction.Uninstall));
        Assert.False(LanrevoBootstrapper.IsAppUpdate("--app-updates -quiet", LaunchAction.Install));
    }
}
