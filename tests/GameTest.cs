using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

// The mod keeps static state and Harmony patches are process-wide: one game at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GardaDex.Tests
{
    /// <summary>Each test plays a fresh game in a fresh game folder; the host loads the mod afresh.</summary>
    public abstract class GameTest : IDisposable
    {
        protected const string Contract = "GardaDexContract";
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "gardadex-" + Guid.NewGuid().ToString("N"));

        protected GameTest()
        {
            Game = new GameHost(Folder);
        }

        protected GameHost Game { get; private set; }

        protected GameObject Broom
        {
            get { return UnityEngine.Object.FindObjectsOfType<Humanoid>().Select(h => h.gameObject).FirstOrDefault(g => g.name == "GardaDex(Clone)"); }
        }

        protected void Restart(string language = "English")
        {
            Game.Dispose();
            Game = new GameHost(Folder, language);
        }

        /// <summary>Quits, edits a setting in a plug-in's .cfg file by hand, and starts again.</summary>
        protected void EditConfigAndRestart(string plugin, string setting, string edited)
        {
            string file = Path.Combine(Folder, "BepInEx", "config", plugin + ".cfg");
            Game.Quit();
            File.WriteAllText(file, File.ReadAllText(file).Replace(setting, edited));
            Restart();
        }

        public void Dispose()
        {
            Game.Dispose();
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
        }

        /// <summary>What the player sees while the action runs.</summary>
        protected List<string> Run(Action action)
        {
            int mark = Game.Lines.Count;
            action();
            return Game.Lines.Skip(mark).ToList();
        }

        protected int Count(string item)
        {
            return Run(Game.ShowInventory).Where(l => l.Contains("[" + item + "]")).Sum(l => int.Parse(l.Substring(l.LastIndexOf('x') + 1)));
        }

        /// <summary>Drops a contract away from the Bog Witch, so the player looks at the broom.</summary>
        protected void DropBroom()
        {
            Game.Goto(-20f, 0f);
            Game.Give(Contract, 1);
            Game.Drop(Contract);
        }

        protected List<string> PressF4(int times)
        {
            return Run(() =>
            {
                for (int i = 0; i < times; i++)
                {
                    Game.Key(KeyCode.F4);
                }
            });
        }

        /// <summary>The names of the store window's items, in order.</summary>
        protected static List<string> StoreItems(List<string> seen)
        {
            return seen.Where(l => l.StartsWith("[Store]   ")).Select(l => l.Substring(l.IndexOf(". ") + 2, l.LastIndexOf(" x") - l.IndexOf(". ") - 2)).ToList();
        }

        protected static float Distance(GameObject go, Vector3 point)
        {
            return Vector3.Distance(go.transform.position, point);
        }
    }
}
