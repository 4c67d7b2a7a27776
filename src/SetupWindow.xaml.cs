/*
 * Code-behind for the setup window: it binds the given SetupModel and forwards each button click
 * to the matching model method, except Close, which closes the window itself.
 */
using System.Windows;

namespace SolneRo.Setup;

public partial class SetupWindow : Window {
    readonly SetupModel model;

    /// <summary>
    /// The model is also the DataContext, so XAML bindings read its Can* and text properties.
    /// </summary>
    public SetupWindow(SetupModel model) { InitializeComponent(); DataContext = this.model = model; }

    void OnInstall(object sender, RoutedEventArgs e) => model.Install();
    void OnRepair(object sender, RoutedEventArgs e) => model.Repair();
    void OnUninstall(object sender, RoutedEventArgs e) => model.Uninstall();
    void OnCancel(object sender, RoutedEventArgs e) => model.Cancel();
    void OnOpenLog(object sender, RoutedEventArgs e) => model.OpenLog();
    void OnLaunch(object sender, RoutedEventArgs e) => model.Launch();
    void OnClose(object sender, RoutedEventArgs e) => Close();
}
