/*
 * Drives each plug-in through the example Host under both loaders and checks the visor map's
 * texture and its two pins against positions computed here. Each test writes the loader's settings
 * file before a Host is made, then builds the taxi scene with "level 1" and runs frames with
 * "wait". Paths are taken under the test program's folder, which both stubs use as the game's
 * folder.
 */
using System;
using System.IO;
using TaxiHost;
using UnityEngine;
using Xunit;
using static System.FormattableString;

// Each job for both plug-ins, driven through the example's loaders and scene. One class: the engine's scene is static.
public class JobTests
{
    /// <summary>
    /// The BepInEx file name has to carry the plug-in's GUID, since the stub's BaseUnityPlugin
    /// opens GUID + ".cfg" under BepInEx/config.
    /// </summary>
    static string ConfigFile(string loader) => Path.Combine(AppContext.BaseDirectory,
        loader == "melon" ? "UserData/ImmersiveTaxiMap.cfg" : "BepInEx/config/com.zalbenia.immersivetaximap.cfg");

    static string MapPng(string loader) => Path.Combine(AppContext.BaseDirectory,
        loader == "melon" ? "Mods" : "BepInEx/plugins", "immersivetaximap/map.png");

    // The plug-ins' world bounds mapped onto the visor map's local bounds: Lerp of InverseLerp, clamped to the map.
    static Vector3 Mapped(float x, float z) => new Vector3(
        Lerp(0.3969995f, 0.2540014f, (x - -1827.31f) / (2268.04f - -1827.31f)), 0.1916f,
        Lerp(0.9204959f, 1.015499f, (z - -1517.34f) / (1786.16f - -1517.34f)));

    /// <summary>
    /// Math.Clamp holds t in 0..1, so a point beyond the world bounds lands on the map's edge
    /// instead of off the visor.
    /// </summary>
    static float Lerp(float from, float to, float t) => from + (to - from) * Math.Clamp(t, 0f, 1f);

    /// <summary>
    /// The file is written before the Host exists because the plug-in binds its setting while it
    /// loads. The interpolated bool becomes "True" or "False", which Convert.ChangeType in both
    /// stubs reads back as a bool.
    /// </summary>
    static Host StartInTaxiScene(string loader, bool showPlayerMarker)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile(loader)));
        File.WriteAllText(ConfigFile(loader), $"ShowPlayerMarker = {showPlayerMarker}");
        var host = new Host(loader);
        host.Run("level 1");
        return host;
    }

    /// <summary>
    /// Invariant keeps '.' as the decimal point, which Host's invariant float parsing needs. Only
    /// the x and z offsets set the distance, because y stays the visor's.
    /// </summary>
    static void PlayerNearVisor(Host host, float offsetX, float offsetZ)
    {
        Vector3 visor = host.Visor.transform.position;
        host.Run(Invariant($"player {visor.x + offsetX} {visor.y} {visor.z + offsetZ}"));
    }

    static void AssertAt(Vector3 expected, Vector3? actual)
    {
        Assert.NotNull(actual);
        Assert.Equal(expected.x, actual.Value.x, 1e-6);
        Assert.Equal(expected.y, actual.Value.y, 1e-6);
        Assert.Equal(expected.z, actual.Value.z, 1e-6);
    }

    /// <summary>
    /// The stub's materials getter gives copies, but they share the Texture objects, so mainTexture
    /// shows what the plug-in set.
    /// </summary>
    static Texture VisorTexture(Host host, int index) => host.Visor.GetComponent<Renderer>().materials[index].mainTexture;

    [Theory, InlineData("melon"), InlineData("bepinex")]
    public void StartWritesTheSettingOffAndUsesTheValueWrittenIntoTheFile(string loader)
    {
        // Deleting the file first makes the plug-in write its default, which must be off.
        if (File.Exists(ConfigFile(loader))) File.Delete(ConfigFile(loader));
        var host = new Host(loader);
        Assert.Contains("ShowPlayerMarker = false", File.ReadAllText(ConfigFile(loader)));
        host.Run("level 1");
        PlayerNearVisor(host, 1f, 0f);
        host.Run("wait 0.1");
        Assert.Null(host.Pin("playermappin"));

        // Replace turns every "= false" in the file to "= true", and the new Host makes the
        // plug-in read the file again.
        File.WriteAllText(ConfigFile(loader), File.ReadAllText(ConfigFile(loader)).Replace("= false", "= true"));
        host = new Host(loader);
        host.Run("level 1");
        PlayerNearVisor(host, 1f, 0f);
        host.Run("wait 0.1");
        Assert.NotNull(host.Pin("playermappin"));
    }

    [Theory, InlineData("melon"), InlineData("bepinex")]
    public void VisorMapTextureBecomesMapPngOrStaysWhenMapPngIsMissing(string loader)
    {
        Host host = StartInTaxiScene(loader, false);
        host.Run("wait 0.1");
        Assert.Equal("sunflap_plastic", VisorTexture(host, 0).name);
        // map.png is expected to be 512x256, as the Texture2D stub reads from its PNG header. The
        // scene's own texture is 1024x1024, so the new size shows the file was loaded.
        Assert.Equal((512, 256), (VisorTexture(host, 1).width, VisorTexture(host, 1).height));

        TextWriter console = Console.Out;
        var log = new StringWriter();
        File.Move(MapPng(loader), MapPng(loader) + ".away");
        try
        {
            Console.SetOut(log);
            host = StartInTaxiScene(loader, false);
            host.Run("wait 0.1");
        }
        finally
        {
            // Restoring the console and the file in finally keeps later tests working even when
            // this one throws.
            Console.SetOut(console);
            File.Move(MapPng(loader) + ".away", MapPng(loader));
        }
        Assert.Contains("file map not found", log.ToString());
        Assert.Equal("taxi_map", VisorTexture(host, 1).name);
    }

    [Theory, InlineData("melon"), InlineData("bepinex")]
    public void RedPinShowsThePickupOrDropOffPointOfTheFsmState(string loader)
    {
        Host host = StartInTaxiScene(loader, false);
        host.Run("pickup -500 0 300");
        host.Run("dropoff 1500 0 -900");
        host.Run("state Walk Towards");
        host.Run("wait 0.2"); // the pin follows the scan of the frame before
        AssertAt(Mapped(-500f, 300f), host.Pin("immersivemappin"));

        host.Run("state State 3");
        host.Run("wait 3.5");
        AssertAt(Mapped(1500f, -900f), host.Pin("immersivemappin"));

        host.Run("dropoff 5000 0 -5000");
        host.Run("wait 3.5");
        // (5000, -5000) gives t = (5000 + 1827.31) / 4095.35 ≈ 1.67 for x and t = (-5000 +
        // 1517.34) / 3303.5 ≈ -1.05 for z. Clamped to 1 and 0, these pick the map's x end
        // 0.2540014 and z start 0.9204959.
        AssertAt(new Vector3(0.2540014f, 0.1916f, 0.9204959f), host.Pin("immersivemappin"));

        // With no dropoff object, and then in State 1 even with one set, the red pin must be
        // hidden.
        host.Run("dropoff none");
        host.Run("wait 3.5");
        Assert.Null(host.Pin("immersivemappin"));

        host.Run("dropoff 1500 0 -900");
        host.Run("state State 1");
        host.Run("wait 3.5");
        Assert.Null(host.Pin("immersivemappin"));
    }

    [Theory, InlineData("melon"), InlineData("bepinex")]
    public void BluePinShowsThePlayerOnlyWithin3MetresOfTheVisor(string loader)
    {
        Host host = StartInTaxiScene(loader, true);
        // Offsets (2, 2) put the player about 2.83 m from the visor, inside 3 m. The later (3, 0)
        // is exactly 3 m and must hide the pin.
        PlayerNearVisor(host, 2f, 2f);
        host.Run("wait 0.1");
        Vector3 player = GameObject.Find("PLAYER").transform.position;
        AssertAt(Mapped(player.x, player.z), host.Pin("playermappin"));

        PlayerNearVisor(host, 3f, 0f);
        host.Run("wait 0.1");
        Assert.Null(host.Pin("playermappin"));

        // A visor that is inactive when the taxi job is found is looked up again once it is active.
        host = StartInTaxiScene(loader, true);
        host.Visor.SetActive(false);
        PlayerNearVisor(host, 1f, 1f);
        host.Run("wait 0.1");
        host.Visor.SetActive(true);
        host.Run("wait 0.1");
        Assert.NotNull(host.Pin("playermappin"));
        Assert.NotEqual("taxi_map", VisorTexture(host, 1).name);
    }

    [Theory, InlineData("melon"), InlineData("bepinex")]
    public void AfterALevelChangeTheNewSceneGetsTheMapAndPins(string loader)
    {
        Host host = StartInTaxiScene(loader, true);
        host.Run("pickup -500 0 300");
        host.Run("state Walk Towards");
        host.Run("wait 0.1");
        // Going to the menu removes the taxi scene while frames still run. Level 1 then builds a
        // new visor and FSM, which the plug-in has to find again.
        host.Run("level 0");
        host.Run("wait 1");

        host.Run("level 1");
        host.Run("dropoff 1500 0 -900");
        host.Run("state Pay");
        PlayerNearVisor(host, 1f, 1f);
        host.Run("wait 3.5");
        Assert.NotEqual("taxi_map", VisorTexture(host, 1).name);
        AssertAt(Mapped(1500f, -900f), host.Pin("immersivemappin"));
        Assert.NotNull(host.Pin("playermappin"));
    }
}
