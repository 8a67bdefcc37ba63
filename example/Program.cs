// The host's part, as the mod loader and the game do it: loads the plug-in, spawns the chests of a world
// file, prints them, saves them back to the file and unloads the plug-in.
// A world file holds one chest a line: its prefab, its stored ints as key=value, its items' slots as x,y.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrimeChestSizes;
using UnityEngine;

if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine(args.Length == 1 ? "World file not found: " + args[0] : "Usage: dotnet run --project example -- WORLD-FILE");
    return 1;
}
var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
var world = new List<string>();
foreach (var line in File.ReadAllLines(args[0]).Where(line => line.Trim() != ""))
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    var zdo = new ZDO();
    foreach (var word in words.Skip(1))
    {
        var pair = word.Split('=');
        if (pair.Length == 2)
            zdo.Set(pair[0], int.Parse(pair[1]));
        else
        {
            var slot = word.Split(',');
            zdo.m_items.Add(new Vector2i(int.Parse(slot[0]), int.Parse(slot[1])));
        }
    }
    // Spawned as the game does: the network view holds the world record before the chest wakes.
    var chest = new GameObject(words[0] + "(Clone)");
    chest.AddComponent<ZNetView>().m_zdo = zdo;
    var container = chest.AddComponent<Container>();
    var inventory = container.m_inventory;
    var slots = string.Join(" ", inventory.GetAllItems().Select(item => item.m_gridPos.x + "," + item.m_gridPos.y));
    Console.WriteLine(words[0] + ": container " + container.m_width + "x" + container.m_height + ", inventory " + inventory.m_width + "x" + inventory.m_height + ", items " + slots);
    container.Save();
    world.Add(string.Join(" ", new[] { words[0] }.Concat(zdo.m_ints.Select(pair => pair.Key + "=" + pair.Value)).Concat(zdo.m_items.Select(slot => slot.x + "," + slot.y))));
}
File.WriteAllLines(args[0], world);
UnityEngine.Object.Destroy(plugin);
return 0;
