/*
 * Finds the Steam install of the game with app ID 3393110 and can launch it or check whether it is
 * running. Candidate Steam roots come from registry values plus the default Program Files (x86)
 * folder. For each root, the libraries listed in libraryfolders.vdf are searched for the game's
 * app manifest. The first manifest whose appid and name both match gives the result.
 */
using System.Diagnostics;using System.IO;using Microsoft.Win32;using System.Text.RegularExpressions;

namespace AionMeter;
public record SteamInstallation(string SteamRoot,string LibraryRoot,string InstallDirectory);
public static class SteamLauncher{
 public const string AppId="3393110";public const string LaunchUri="steam://rungameid/"+AppId;
 /// <summary>
 /// Matches a quoted key followed by a quoted value, ignoring case, and turns doubled backslashes
 /// into single ones. It returns null when the key is absent.
 /// </summary>
 public static string ReadValue(string text,string key){var match=Regex.Match(text,"\""+Regex.Escape(key)+"\"\\s*\"([^\"]*)\"",RegexOptions.IgnoreCase);return match.Success?match.Groups[1].Value.Replace(@"\\","\\"):null;}
 /// <summary>
 /// A missing name becomes "" so the regex never sees null.
 /// </summary>
 public static bool IsAionManifest(string text)=>ReadValue(text,"appid")==AppId&&Regex.IsMatch(ReadValue(text,"name")??"","^AION\\s*2$",RegexOptions.IgnoreCase);
 /// <summary>
 /// The root set ignores case, so the same folder found in several registry places is searched
 /// once.
 /// </summary>
 public static SteamInstallation Find(){if(!OperatingSystem.IsWindows())return null;var roots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Registry access errors are swallowed, so one unreadable key does not stop the search.
  foreach(var hive in new[]{@"HKEY_CURRENT_USER\Software\Valve\Steam",@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam",@"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam"})foreach(var name in new[]{"SteamPath","InstallPath"})try{if(Registry.GetValue(hive,name,null)is string value)roots.Add(value);}catch(Exception e)when(e is System.Security.SecurityException or UnauthorizedAccessException){}
  roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),"Steam"));
  foreach(var root in roots){var libraries=new HashSet<string>(StringComparer.OrdinalIgnoreCase){root};
   try{var file=Path.Combine(root,"steamapps","libraryfolders.vdf");
    // Each quoted "path" entry adds a library; the root itself is always in the set.
    if(File.Exists(file))foreach(Match match in Regex.Matches(File.ReadAllText(file),"\"path\"\\s*\"([^\"]+)\""))libraries.Add(match.Groups[1].Value.Replace(@"\\","\\"));}catch(Exception e)when(e is IOException or UnauthorizedAccessException){}
   foreach(var library in libraries){try{var manifest=Path.Combine(library,"steamapps",$"appmanifest_{AppId}.acf");if(!File.Exists(manifest))continue;
     // A manifest without installdir falls back to the folder name AION2.
     var text=File.ReadAllText(manifest);if(!IsAionManifest(text))continue;return new SteamInstallation(root,library,Path.Combine(library,"steamapps","common",ReadValue(text,"installdir")??"AION2"));
    }catch(Exception e)when(e is IOException or UnauthorizedAccessException){}}}
  return null;}
 /// <summary>
 /// Every Process object returned is disposed after counting, even on exception.
 /// </summary>
 public static bool IsRunning(){var processes=Process.GetProcessesByName("AION2");try{return processes.Length>0;}finally{foreach(var process in processes)process.Dispose();}}
 public static void Launch(){Process.Start(new ProcessStartInfo(LaunchUri){UseShellExecute=true});}
}
