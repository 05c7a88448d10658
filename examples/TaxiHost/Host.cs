// The host's part for the two plug-ins: the loader that starts one, the game's taxi scene built in code,
// and the frame loop. One game at a time, since the engine's scene is static: a new Host clears the last one's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HutongGames.PlayMaker;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TaxiHost
{
    public class Host
    {
        const string VisorPath = "JOBS/TAXIJOB/MACHTWAGEN/LOD/SunflapLeft/Pivot/sunflap";
        static readonly List<GameObject> scene = new List<GameObject>();
        static GameObject manager;
        readonly Action update;
        int frames;
        PlayMakerFSM taxiWalker;

        public GameObject Visor { get; private set; }

        // Loads the plug-in as its loader does: MelonLoader creates the type that the assembly's MelonInfo names,
        // BepInEx adds the type that carries BepInPlugin as a component to its manager object.
        public Host(string loader)
        {
            // The manager is static, so the previous Host's plug-in is destroyed and set to null
            // here, before Level(0), which then messages no one.
            Object.Destroy(manager);
            manager = null;
            // Time restarts with each Host, and this Host's frames then count from 0.1 s.
            Time.time = 0f;
            Level(0);
            if (loader == "melon")
            {
                Assembly assembly = Assembly.Load("ImmersiveTaxiMap.MelonLoader");
                // An assembly without MelonInfo throws here.
                var mod = (MelonMod)Activator.CreateInstance(assembly.GetCustomAttribute<MelonInfoAttribute>().SystemType);
                mod.OnInitializeMelon();
                update = mod.OnUpdate;
            }
            else
            {
                Type plugin = Assembly.Load("ImmersiveTaxiMap.BepInEx").GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
                manager = new GameObject("BepInEx_Manager");
                // AddComponent runs Awake at once, so the plug-in binds its config and loads
                // map.png inside this constructor.
                manager.AddComponent(plugin);
                update = () => manager.SendMessage("Update");
            }
        }

        // Runs one scenario line; gives what it prints, or null.
        public string Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            // The text after the first word, inner spaces kept: "wait  1.5 " gives "1.5".
            string rest = line.Trim().Substring(words[0].Length).Trim();
            switch (words[0])
            {
                case "level":
                    return Level(int.Parse(rest, CultureInfo.InvariantCulture));
                case "state":
                    // Level 0 has no TaxiWalker, so this throws there; the caller logs the error.
                    taxiWalker.ActiveStateName = rest;
                    return null;
                case "pickup":
                case "dropoff":
                    // Takes "x y z", or the single word "none" to empty the variable.
                    SetPoint(words[0] == "pickup" ? "PickupPoint" : "DropOffPoint", words);
                    return null;
                case "player":
                    GameObject.Find("PLAYER").transform.localPosition = ParseVector(words);
                    return null;
                case "wait":
                    return Wait(float.Parse(rest, CultureInfo.InvariantCulture));
                default:
                    return "unknown line, skipped: " + line;
            }
        }

        // The local position of the visor's active pin of that name (either case), or null when there is none.
        public Vector3? Pin(string name)
        {
            // Transform enumerates its children; an inactive pin counts as absent, which Format
            // prints as hidden.
            Transform pin = Visor == null ? null : Visor.transform.Cast<Transform>()
                .FirstOrDefault(child => child.gameObject.activeSelf && string.Equals(child.gameObject.name, name, StringComparison.OrdinalIgnoreCase));
            return pin == null ? (Vector3?)null : pin.localPosition;
        }

        // Destroys the old scene; level 0 is the menu, 1 and up hold the taxi job with its visor, TaxiWalker and the player.
        string Level(int level)
        {
            // Only roots are listed; destroying one takes its children along.
            foreach (GameObject root in scene) Object.Destroy(root);
            scene.Clear();
            Visor = null;
            taxiWalker = null;
            if (level > 0)
            {
                GameObject parent = null;
                foreach (string name in VisorPath.Split('/'))
                {
                    parent = Add(name, parent);
                    // Only these two carry offsets, so the visor sits at (120.92, 1.18, -63.65) in
                    // the world.
                    if (name == "MACHTWAGEN") parent.transform.localPosition = new Vector3(120.5f, 0f, -64.2f);
                    if (name == "SunflapLeft") parent.transform.localPosition = new Vector3(0.42f, 1.18f, 0.55f);
                }
                Visor = parent;
                // Only the second texture's name contains "map", so the plug-in swaps that one,
                // and Wait reads index 1.
                Visor.AddComponent<Renderer>().materials = new[] { TexturedMaterial("sunflap_plastic"), TexturedMaterial("taxi_map") };
                taxiWalker = Add("TaxiWalker", GameObject.Find("JOBS/TAXIJOB")).AddComponent<PlayMakerFSM>();
                taxiWalker.FsmName = "Logic";
                taxiWalker.ActiveStateName = "State 1";
                // Both points start empty, so the plug-in has no target until pickup or dropoff
                // sets one.
                taxiWalker.FsmVariables.GameObjectVariables = new[] { new FsmGameObject("PickupPoint"), new FsmGameObject("DropOffPoint") };
                Add("PLAYER", null);
            }
            Application.loadedLevel = level;
            // Only the BepInEx plug-in is told of level changes.
            if (manager != null) manager.SendMessage("OnLevelWasLoaded", level);
            return $"level {level}: " + (Visor == null ? "no taxi" : "visor at " + Format(Visor.transform.position));
        }

        // Frames of 0.1 s, each advancing the time and calling the plug-in's update; then the visor's map texture and the pins.
        string Wait(float seconds)
        {
            // Frames are seconds × 10 rounded half to even: wait 0.25 runs 2 frames, wait 0.26
            // runs 3.
            for (int i = 0; i < Math.Round(seconds * 10f); i++)
            {
                // Time comes from the frame counter, which runs on across waits: two "wait 1"
                // lines end at t=2.0.
                Time.time = ++frames / 10f;
                update();
            }
            Texture map = Visor == null ? null : Visor.GetComponent<Renderer>().materials[1].mainTexture;
            // The plug-in's loaded texture has no name, so it shows by size; the scene's own
            // textures show their names.
            string texture = map == null ? "none" : string.IsNullOrEmpty(map.name) ? $"loaded {map.width}x{map.height}" : map.name;
            return string.Format(CultureInfo.InvariantCulture, "t={0:0.0}s map texture: {1}; red pin: {2}; blue pin: {3}",
                Time.time, texture, Format(Pin("immersivemappin")), Format(Pin("playermappin")));
        }

        void SetPoint(string variable, string[] words)
        {
            FsmGameObject point = taxiWalker.FsmVariables.GetFsmGameObject(variable);
            // "none" empties the variable but leaves its object in the scene.
            if (words.Length == 2 && words[1] == "none") point.Value = null;
            else
            {
                // Made as a scene root, so the next Level destroys it.
                if (point.Value == null) point.Value = Add(variable, null);
                point.Value.transform.localPosition = ParseVector(words);
            }
        }

        static GameObject Add(string name, GameObject parent)
        {
            var gameObject = new GameObject(name);
            if (parent == null) scene.Add(gameObject);
            else gameObject.transform.SetParent(parent.transform, false);
            return gameObject;
        }

        static Material TexturedMaterial(string textureName) =>
            new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(1024, 1024) { name = textureName } };

        static Vector3 ParseVector(string[] words) => new Vector3(
            float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), float.Parse(words[3], CultureInfo.InvariantCulture));

        static string Format(Vector3? position) => position is Vector3 p
            ? string.Format(CultureInfo.InvariantCulture, "({0:0.0000}, {1:0.0000}, {2:0.0000})", p.x, p.y, p.z) : "hidden";
    }
}
