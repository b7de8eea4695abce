/*
 * Builds one example world per test in a fresh temporary folder and captures the console so tests
 * can read what the world prints. The constructor makes that folder the working directory and
 * writes any given config there before the world starts, so the plug-in reads it on load. Dispose
 * puts the console back, calls StandIn.Reset and deletes the folder. The working directory and the
 * console are shared by the whole process, which is why the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using DragonBorn.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DragonBorn.Tests
{
    // One example world in a folder of its own, with what it prints kept for the test.
    public sealed class Game : IDisposable
    {
        private readonly StringWriter m_out = new StringWriter();
        /// <summary>
        /// Captured before the constructor swaps in m_out, so Dispose can put back whatever writer
        /// was in place.
        /// </summary>
        private readonly TextWriter m_old = System.Console.Out;

        public World World { get; }
        public string Dir { get; }
        public Player Player { get { return World.Player; } }
        public DragonPlayer Dragon { get { return Player.GetComponent<DragonPlayer>(); } }
        public string Output { get { return m_out.ToString(); } }
        public static string ConfigFile { get { return Path.Combine("BepInEx", "config", "lanvoria.dragonborn.cfg"); } }

        public Game(string config = null, bool welcomed = true)
        {
            Dir = Path.Combine(Path.GetTempPath(), "dragonborn-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
            // ConfigFile is a relative path, so this step makes it resolve inside Dir.
            Directory.SetCurrentDirectory(Dir);
            if (config != null) File.WriteAllText(ConfigFile, config);
            // Redirected before the World is built, so the plug-in's load message already lands in
            // Output.
            System.Console.SetOut(m_out);
            World = new World(false);
            if (welcomed) DragonStore.SetWelcomed(Player);
        }

        public Character Spawn(string prefab, float x, float z)
        {
            return World.Spawn(prefab, x, z).GetComponent<Character>();
        }

        // A greydwarf with 1000 health, to count the damage it takes.
        public Character Dummy(float x, float z)
        {
            Character c = Spawn("Greydwarf", x, z);
            c.SetMaxHealth(1000f, false);
            c.SetHealth(1000f);
            return c;
        }

        // The live objects of this name.
        public static GameObject[] Find(string name)
        {
            // FindObjectsOfTypeAll also returns inactive objects, so only those active in the
            // hierarchy are kept.
            return Array.FindAll(Resources.FindObjectsOfTypeAll<GameObject>(), o => o.name == name && o.activeInHierarchy);
        }

        public Game Run(params string[] lines)
        {
            foreach (string line in lines) World.Run(line);
            return this;
        }

        // What was printed since the last call.
        public string Take()
        {
            string s = m_out.ToString();
            // Clearing the builder means later Output and Take calls see only text printed after
            // this point.
            m_out.GetStringBuilder().Clear();
            return s;
        }

        public void Dispose()
        {
            System.Console.SetOut(m_old);
            StandIn.Reset();
            // Leaves Dir first, so the folder being deleted is no longer the working directory.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Dir, true);
        }
    }
}
