// The start: a stand-in for the game and for the BepInEx loader. As BepInEx it creates each
// [BepInPlugin] class of SoDAutosave.dll beside it and calls Load; as the game it plays frames
// through the Unity stand-in and takes typed commands, one a line (README.md lists them).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/Game -- DIR");
    return 2;
}

var dir = Path.GetFullPath(args[0]);
Directory.CreateDirectory(dir);
Directory.SetCurrentDirectory(dir); // the game's folder, which holds BepInEx/config/
Application.persistentDataPath = dir;
var saveDir = Path.Combine(dir, "Save");
GameStart.MakeInstances();

// Only the [BepInPlugin] types in SoDAutosave.dll, from this program's own folder, are created
// through their parameterless constructor and loaded, in the order GetTypes gives. BepInEx instead
// finds plugins under its plugins folder and loads them through its chainloader.
foreach (var type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "SoDAutosave.dll")).GetTypes())
    if (type.GetCustomAttribute<BepInPlugin>() != null)
        ((BasePlugin)Activator.CreateInstance(type)).Load();

var yaw = 0.0;
string line;
while ((line = Console.ReadLine()?.Trim()) != null)
{
    var words = line.Split(' ', 2);
    var rest = words.Length > 1 ? words[1].Trim() : "";
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    try
    {
        switch (words[0])
        {
            case "": break;
            case "new":
                var cityAndPlayer = rest.Split(' ', 2);
                StartCase(cityAndPlayer[0], cityAndPlayer.Length > 1 ? cityAndPlayer[1] : "");
                break;
            case "load":
                var file = new[] { ".sod", ".sodb" }.Select(e => Path.Combine(saveDir, rest + e)).FirstOrDefault(File.Exists);
                if (file == null)
                {
                    Console.WriteLine($"no save named '{rest}'");
                    break;
                }

                var state = File.ReadAllLines(file);
                RestartSafeController.Instance.loadSaveGame = true;
                RestartSafeController.Instance.saveStateFileInfo = new FileInfo(file);
                StartCase(state[0], state.Length > 1 ? state[1] : "");
                break;
            case "save":
                Directory.CreateDirectory(saveDir);
                var target = Path.Combine(saveDir, rest + (Game.Instance.useSaveGameCompression ? ".sodb" : ".sod"));
                var task = SaveStateController.Instance.CaptureSaveStateAsync(Path.Combine(saveDir, rest + ".sod"), File.Exists(target));
                while (!task.IsCompleted) Frame();
                Console.WriteLine(task.IsFaulted ? $"save failed: {task.Exception.InnerException.Message}" : $"saved '{Path.GetFileName(target)}'");
                break;
            case "menu":
                SessionData.Instance.startedGame = false;
                MainMenuController.Instance.mainMenuActive = true;
                Frame();
                break;
            case "wait":
                for (var i = (int)Math.Round(double.Parse(rest, CultureInfo.InvariantCulture) * 10); i > 0; i--) Frame();
                break;
            case "walk":
                var at = Player.Instance.transform.position;
                Player.Instance.transform.position = new Vector3(at.x + float.Parse(rest, CultureInfo.InvariantCulture), at.y, at.z);
                break;
            case "turn":
                yaw += double.Parse(rest, CultureInfo.InvariantCulture) * Math.PI / 180;
                Camera.main.transform.rotation = new Quaternion(0, (float)Math.Sin(yaw / 2), 0, (float)Math.Cos(yaw / 2));
                break;
            case "pause": SessionData.Instance.play = false; break;
            case "resume": SessionData.Instance.play = true; break;
            case "board": InterfaceController.Instance.desktopMode = true; break;
            case "leave": InterfaceController.Instance.desktopMode = false; break;
            case "set":
                var flag = rest.Split(' ');
                var on = flag[^1] switch { "on" => true, "off" => false, _ => throw new FormatException("set FLAG on|off") };
                switch (flag[0])
                {
                    case "ironman": ModifiersController.Instance.ironmanModifierEnabled = on; break;
                    case "chase": Player.Instance.persuedProgress = on ? 1 : 0; break;
                    case "lockpicking": Player.Instance.isLockpicking = on; break;
                    case "knockedout": Player.Instance.playerKOInProgress = on; break;
                    case "dead": Player.Instance.isDead = on; break;
                    case "moving": Player.Instance.transitionActive = on; break;
                    case "conversation": InteractionController.Instance.dialogMode = on; break;
                    case "notallowed": MainMenuController.Instance.saveGameAllowed = !on; break;
                    case "compression": Game.Instance.useSaveGameCompression = on; break;
                    default: throw new FormatException($"no flag '{flag[0]}'");
                }

                break;
            case "ls":
                foreach (var folder in new[] { saveDir, Path.Combine(saveDir, "Old autosaves") })
                {
                    if (!Directory.Exists(folder)) continue;
                    Console.WriteLine(Path.GetRelativePath(dir, folder) + "/");
                    foreach (var entry in Directory.GetFileSystemEntries(folder).OrderBy(e => e, StringComparer.Ordinal))
                        Console.WriteLine("  " + Path.GetFileName(entry) + (Directory.Exists(entry) ? "/" : ""));
                }

                break;
            case "quit": return 0;
            default:
                Console.WriteLine($"unknown command '{words[0]}'");
                break;
        }
    }
    catch (Exception e) when (e is FormatException or IndexOutOfRangeException)
    {
        Console.WriteLine($"'{line}': {e.Message}");
    }
}

return 0;

// A frame of 0.1 s, which takes a little real time so that saves on background tasks finish.
static void Frame()
{
    // Each frame adds a fixed 0.1 s of unscaled time, while a Unity frame takes whatever real time
    // passes. The 1 ms sleep lets background save tasks run.
    Engine.PlayFrame(0.1f);
    Thread.Sleep(1);
}

// Loading a case passes a frame outside of it, as the game's loading screen does.
static void StartCase(string city, string player)
{
    SessionData.Instance.startedGame = false;
    Frame();
    CityData.Instance.cityName = city;
    Player.Instance.citizenName = player;
    MainMenuController.Instance.mainMenuActive = false;
    SessionData.Instance.startedGame = true;
    SessionData.Instance.play = true;
    Console.WriteLine($"in a case: {city}" + (player.Length > 0 ? $", playing {player}" : ""));
}
