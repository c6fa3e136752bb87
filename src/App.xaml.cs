using System.IO;
namespace AionMeter;
public partial class App
{
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, error) => { File.WriteAllText(AppPaths.DataFile("startup-error.txt"), error.Exception.ToString()); error.Handled = true; Shutdown(1); };
        try
        {
            var main = new MainWindow();
            if (e.Args.Contains("--preview")) { MainWindow = main; main.Show(); }
            else
            {
                main.ManagedByShell = true;
                var companion = new CompanionWindow(main);
                MainWindow = companion;
                main.ShowActivated = false;
                main.Opacity = 0;
                main.Show();
                main.Hide();
                main.Opacity = 1;
                companion.Show();
            }
        }
        catch (Exception error) { File.WriteAllText(AppPaths.DataFile("startup-error.txt"), error.ToString()); Shutdown(1); }
    }
}
public static class AppPaths
{
    public static string DataDirectory => File.Exists(Path.Combine(AppContext.BaseDirectory, "installed.flag")) && !Environment.GetCommandLineArgs().Contains("--demo")
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Aion2Nexus")
        : AppContext.BaseDirectory;
    public static string DataFile(string name) { string directory = DataDirectory; Directory.CreateDirectory(directory); return Path.Combine(directory, name); }
}
public class CombatSkill
{
    public string Name { get; set; } = "";
    public int Code { get; set; }
    public double Damage { get; set; }
    public int Hits { get; set; }
    public List<long> Times { get; set; } = [];
    public bool Dot { get; set; }
}
public class CombatFight
{
    public string Id { get; set; } = "";
    public DateTimeOffset At { get; set; }
    public string Boss { get; set; } = "";
    public string Class { get; set; } = "";
    public double Duration { get; set; }
    public double Damage => Skills.Sum(s => s.Damage);
    public double Dps => Duration > 0 ? Damage / Duration : 0;
    public double MaxHp { get; set; }
    public bool Demo { get; set; }
    public List<CombatSkill> Skills { get; set; } = [];
}
