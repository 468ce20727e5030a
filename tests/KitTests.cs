using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AGD.Modding;
using AGDKit;
using Core;
using DisputeLib;
using Game;
using Items;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LanlaVex.Tests;

// The kit through its public calls.
public sealed class KitTests : IDisposable
{
    private readonly string _temp = Directory.CreateTempSubdirectory("KitTests").FullName;
    private readonly string _persistent = Application.persistentDataPath;
    private readonly GameDesignData _design = GameSingleton.GameDesignData;
    private readonly Logs _logs = new();

    // Original clips carry the slot names, as Clip and Override look them up by name.
    private readonly AnimationClip _idle = new() { name = Anim.Slots.Idle };
    private readonly AnimationClip _move = new() { name = Anim.Slots.Move };
    private readonly AnimationClip _swordIdle = new() { name = "SwordIdle" };

    public KitTests()
    {
        // Fresh install and profile folders, so no file carries over.
        Application.persistentDataPath = Path.Combine(_temp, "profile");
        Kit.Init(new ModContext("KitTest", Path.Combine(_temp, "install")));
    }

    public void Dispose()
    {
        // The kit is static: nothing may leak into the next test.
        Kit.Shutdown();
        Engine.Frame();
        _logs.Dispose();
        GameSingleton.GameDesignData = _design;
        Application.persistentDataPath = _persistent;
        Directory.Delete(_temp, true);
    }

    [Fact]
    public void Kit_Init_SetsPathsHostAndTemplates()
    {
        Assert.Equal(Path.Combine(_temp, "install"), Kit.Root);
        Assert.Equal(Path.Combine(_temp, "profile", "ModData", "KitTest"), Kit.DataDir);
        Assert.True(Directory.Exists(Kit.DataDir));
        Assert.Equal(Path.Combine(Kit.Root, "assets", "sounds", "deal.wav"), Kit.Asset("sounds/deal.wav"));
        Assert.Same(Kit.Host, Kit.Host);
        Assert.Same(Kit.Host.transform, Kit.Templates.parent);
        Assert.False(Kit.Templates.gameObject.activeSelf);
    }

    [Fact]
    public void Kit_Shutdown_RunsNewestFirstPastAFailure_ThenMakesANewHost()
    {
        List<int> ran = new();
        Kit.OnShutdown(() => ran.Add(1));
        Kit.OnShutdown(() => { ran.Add(2); throw new InvalidOperationException("boom"); });
        Kit.OnShutdown(() => ran.Add(3));
        GameObject host = Kit.Host;
        Kit.Shutdown();
        Engine.Frame();
        Assert.Equal(new[] { 3, 2, 1 }, ran);
        Assert.Contains("boom", Assert.Single(_logs.Warnings));
        // The old host is destroyed (equals null) and a new one is made on use.
        Assert.True(host == null);
        Assert.True(Kit.Host != null);
    }

    [Fact]
    public void Kit_Find_ByExactNameElseNull()
    {
        Item sword = new() { name = "Sword" };
        Perk fast = new() { name = "Fast" };
        ItemTag blade = new() { name = "Blade" };
        // Null entries in the game's lists are skipped.
        GameSingleton.GameDesignData = new GameDesignData
        {
            itemList = { null, sword }, perks = { null, fast }, itemTagList = { null, blade },
        };
        Assert.Same(sword, Kit.FindItem("Sword"));
        Assert.Same(fast, Kit.FindPerk("Fast"));
        Assert.Same(blade, Kit.Tag("Blade"));
        // Exact names only: case counts.
        Assert.Null(Kit.FindItem("sword"));
        Assert.Null(Kit.FindPerk("Slow"));
        Assert.Null(Kit.Tag("Blunt"));
    }

    [Fact]
    public void Kit_Try_LogsAndSwallows()
    {
        Kit.Try("loading", () => throw new InvalidOperationException("bad file"));
        Assert.Contains("loading failed: System.InvalidOperationException: bad file", Assert.Single(_logs.Warnings));
    }

    private class Base
    {
        private int _lives = 3;

        private string Greet(string who) { return who + " has " + _lives; }
    }

    private class Derived : Base
    {
        private float _speed = 1f;

        private float Faster(float by) { return _speed * by; }
    }

    [Fact]
    public void Reflect_ReachesPrivateMembersOfClassAndBase_ElseThrows()
    {
        Derived d = new();
        Assert.True(Reflect.Has(d, "_speed") && Reflect.Has(d, "_lives"));
        Assert.False(Reflect.Has(d, "_armour") || Reflect.Has(null, "_speed"));
        Reflect.Set(d, "_lives", 5);
        // An int is converted for a float field.
        Reflect.Set(d, "_speed", 4);
        Assert.Equal(5, Reflect.Get<int>(d, "_lives"));
        Assert.Equal(4f, Reflect.Get<float>(d, "_speed"));
        Assert.Equal(8f, Reflect.Call(d, "Faster", 2f));
        Assert.Equal("Ada has 5", Reflect.Call(d, "Greet", "Ada"));
        // Matched by name and argument count: a wrong count is no match either.
        Assert.Throws<MissingMethodException>(() => Reflect.Call(d, "Faster"));
        Assert.Throws<MissingMethodException>(() => Reflect.Call(d, "Jump", 1));
    }

    [Fact]
    public void Art_SavePngThenTexture_LoadsItBackOnce()
    {
        // Two rows, so a flipped image would show.
        Texture2D square = new(1, 2, TextureFormat.RGBA32, false);
        square.SetPixels32(new[] { new Color32(255, 0, 0, 255), new Color32(9, 9, 9, 64) });
        // SavePng makes the missing folder.
        Art.SavePng(square, Kit.Asset("kit/square.png"));
        // A bare file name goes to the working folder.
        Art.SavePng(square, "square.png");
        Assert.True(File.Exists("square.png"));
        Texture2D t = Art.Texture("kit/square.png");
        Assert.Equal(square.GetPixels(), t.GetPixels());
        Assert.Same(t, Art.Texture("kit/square.png"));
        Assert.Same(t, Art.Sprite("kit/square.png").texture);
        // A destroyed texture is loaded again.
        Object.Destroy(t);
        Engine.Frame();
        Assert.True(Art.Texture("kit/square.png") != null);
        Assert.Null(Art.Texture("kit/none.png"));
        Assert.Contains("missing texture", Assert.Single(_logs.Warnings));
    }

    [Fact]
    public void Art_Recolor_TakesTintKeepsAlphaOfTheSpriteRectOnly()
    {
        // Opaque blue, then half-transparent pure red; the sprite covers the red pixel alone.
        Texture2D atlas = new(2, 1, TextureFormat.RGBA32, false);
        atlas.SetPixels32(new[] { new Color32(0, 0, 255, 255), new Color32(255, 0, 0, 128) });
        Sprite red = Sprite.Create(atlas, new Rect(1, 0, 1, 1), Vector2.zero, 100f);
        Color pixel = Assert.Single(Art.Recolor(red, new Color(0f, 1f, 0f), "green").texture.GetPixels());
        // Pure red has luminosity 0.733; the pixel goes 70 % of the way to tint * 0.733 * 1.35.
        float lum = 0.6f + 0.4f / 3f;
        Assert.Equal(0.3f, pixel.r, 0.003f);
        Assert.Equal(0.7f * lum * 1.35f, pixel.g, 0.003f);
        Assert.Equal(128 / 255f, pixel.a, 0.003f);
    }

    // Items "Sword" (its controller replaces Idle, not Move) and "Fist" (no controller).
    private AnimatorOverrideController Sword()
    {
        AnimatorOverrideController oc = new(new RuntimeAnimatorController(_idle, _move));
        oc.ApplyOverrides(new[] { new KeyValuePair<AnimationClip, AnimationClip>(_idle, _swordIdle) });
        GameSingleton.GameDesignData = new GameDesignData
        {
            itemList = { new Item { name = "Sword", OverrideController = oc }, new Item { name = "Fist" } },
        };
        return oc;
    }

    [Fact]
    public void Anim_Clip_GivesOverrideElseOriginal_NullForUnknown()
    {
        Sword();
        Assert.Same(_swordIdle, Anim.Clip("Sword", Anim.Slots.Idle));
        Assert.Same(_move, Anim.Clip("Sword", Anim.Slots.Move));
        // Unknown item, item without a controller, unknown slot: null and a warning each.
        Assert.Null(Anim.Clip("Axe", Anim.Slots.Idle));
        Assert.Null(Anim.Clip("Fist", Anim.Slots.Idle));
        Assert.Null(Anim.Clip("Sword", Anim.Slots.Aim));
        Assert.Equal(3, _logs.Warnings.Count);
    }

    [Fact]
    public void Anim_Override_ReplacesNamedSlotsKeepsTheRest()
    {
        AnimationClip thrust = new() { name = "Thrust" };
        AnimatorOverrideController spear = Anim.Override(Sword(), new Dictionary<string, AnimationClip>
        {
            { Anim.Slots.Move, thrust }, { Anim.Slots.Idle, null }, { "Idel", thrust },
        }, "Spear");
        Kit.Design.itemList.Add(new Item { name = "Spear", OverrideController = spear });
        Assert.Same(thrust, Anim.Clip("Spear", Anim.Slots.Move));
        // A slot given null keeps the base's override, and the base is left as it was.
        Assert.Same(_swordIdle, Anim.Clip("Spear", Anim.Slots.Idle));
        Assert.Same(_move, Anim.Clip("Sword", Anim.Slots.Move));
        Assert.Contains("unknown slot Idel", Assert.Single(_logs.Warnings));
    }

    [Fact]
    public void Bundles_Load_GivesAssetsReusesAndUnloadsOnShutdown()
    {
        Texture2D wood = new(1, 1, TextureFormat.RGBA32, false) { name = "Wood" };
        AssetBundle.Build(Kit.Asset("bundles/Props"), wood);
        AssetBundle props = Bundles.Load("bundles/Props").Bundle;
        Assert.Same(wood, Bundles.Load("bundles/Props").Texture("Wood"));
        Assert.Same(props, Bundles.Load("bundles/Props").Bundle);
        // Another spelling of the path reuses the loaded bundle by its lowercased name.
        Assert.Same(props, Bundles.Load("bundles/./Props").Bundle);
        Kit.Shutdown();
        Assert.True(props == null);
        // Loaded again, it is unloaded by the next shutdown too.
        AssetBundle again = Bundles.Load("bundles/Props").Bundle;
        Kit.Shutdown();
        Assert.True(again == null);
    }

    [Fact]
    public void Bundles_Misses_WarnAndGiveNull()
    {
        AssetBundle.Build(Kit.Asset("bundles/misc"), new AnimationClip { name = "Swing" }, new AnimationClip { name = "Block" });
        BundleRef missing = Bundles.Load("bundles/none");
        Assert.Null(missing.Bundle);
        Assert.Null(missing.Clip("Swing"));
        Assert.Contains("missing bundle", Assert.Single(_logs.Warnings));
        // A missing asset lists what the bundle holds.
        Assert.Null(Bundles.Load("bundles/misc").Clip("Parry"));
        Assert.Contains("Contains: swing, block", _logs.Warnings.Last());
    }

    [Fact]
    public void Bundles_Prefab_CopiesUnderTemplatesAndFixesMaterials()
    {
        Texture2D bark = new(1, 1, TextureFormat.RGBA32, false);
        Color brown = new(0.5f, 0.3f, 0.1f), glow = new(1f, 0.5f, 0f);
        Material legacy = new(new Shader("Standard", "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor"));
        legacy.SetColor("_Color", brown);
        legacy.SetTexture("_MainTex", bark);
        legacy.SetFloat("_Glossiness", 0.8f);
        legacy.SetColor("_EmissionColor", glow);
        legacy.EnableKeyword("_EMISSION");
        // The bundle's own copy of a shader the game has.
        Material own = new(new Shader("Universal Render Pipeline/Lit", "_BaseColor", "_BaseMap"));
        GameObject crate = new("Crate"), mesh = new("Mesh");
        mesh.transform.SetParent(crate.transform, false);
        mesh.AddComponent<Renderer>().sharedMaterials = new[] { legacy, own };
        AssetBundle.Build(Kit.Asset("bundles/crates"), crate);

        GameObject copy = Bundles.Load("bundles/crates").Prefab("Crate");
        Object.Destroy(crate);
        Assert.Same(Kit.Templates, copy.transform.parent);
        Material[] materials = Assert.Single(copy.GetComponentsInChildren<Renderer>(true)).sharedMaterials;
        Material lit = materials[0];
        Assert.Same(Shader.Find("Universal Render Pipeline/Lit"), lit.shader);
        Assert.Equal(brown, lit.GetColor("_BaseColor"));
        Assert.Same(bark, lit.GetTexture("_BaseMap"));
        Assert.Equal(0.8f, lit.GetFloat("_Smoothness"));
        Assert.Equal(glow, lit.GetColor("_EmissionColor"));
        Assert.True(lit.IsKeywordEnabled("_EMISSION"));
        Assert.Same(own, materials[1]);
        Assert.Same(lit.shader, own.shader);
    }

    [Fact]
    public void Components_SpinAndBob_Move()
    {
        GameObject top = new("Top");
        top.transform.localPosition = Vector3.up;
        top.AddComponent<Spin>();
        top.AddComponent<Bob>();
        List<Vector3> path = new();
        // 20 frames are 2/3 of a second: one whole swing of Bob.
        for (int i = 0; i < 20; i++) { Engine.Frame(); path.Add(top.transform.localPosition); }
        Object.Destroy(top);
        Assert.Equal(240f, top.transform.localEulerAngles.y, 0.01f);
        // 0.05 above and below the rest height.
        Assert.Equal(1.05f, path.Max(p => p.y), 0.002f);
        Assert.Equal(0.95f, path.Min(p => p.y), 0.002f);
    }

    [Fact]
    public void Components_Glow_PulsesItsOwnMaterialBetweenMinAndMax()
    {
        Material shared = new(Shader.Find("Universal Render Pipeline/Lit"));
        GameObject lamp = new("Lamp");
        Renderer renderer = lamp.AddComponent<Renderer>();
        renderer.sharedMaterials = new[] { shared };
        lamp.AddComponent<Glow>();
        List<float> levels = new();
        // Cyan by default, so green is the pulse level; one second is one pulse.
        for (int i = 0; i < 30; i++) { Engine.Frame(); levels.Add(renderer.material.GetColor("_EmissionColor").g); }
        Object.Destroy(lamp);
        Assert.Equal(0.5f, levels.Min(), 0.01f);
        Assert.Equal(2f, levels.Max(), 0.01f);
        // The shared material is left alone.
        Assert.False(shared.IsKeywordEnabled("_EMISSION"));
    }

    [Fact]
    public void Lights_Point_SitsAtTheParentOrigin()
    {
        GameObject lamp = new("Lamp");
        lamp.transform.localPosition = new Vector3(1f, 2f, 3f);
        Light light = Lights.Point(lamp.transform, Color.cyan);
        Object.Destroy(lamp);
        Assert.Same(lamp.transform, light.transform.parent);
        Assert.Equal(lamp.transform.position, light.transform.position);
        Assert.Equal(LightType.Point, light.type);
    }

    [Fact]
    public void Sfx_LoadsOnceAndPlays2DAtVolumeAndPitch()
    {
        string wav = Kit.Asset("sounds/deal.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(wav));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "assets", "sounds", "deal.wav"), wav);
        FMOD.Sound sound = Sfx.Load("sounds/deal.wav", false);
        // Cached: the file is not read again.
        File.Delete(wav);
        Assert.Equal(sound, Sfx.Load("sounds/deal.wav", false));
        int before = FMOD.System.Played.Count;
        Sfx.Play2D("sounds/deal.wav", 0.5f, 1.25f);
        // Started paused, so only the given volume and pitch are ever heard.
        Assert.Equal(("deal.wav", 0.5f, 1.25f), Assert.Single(FMOD.System.Played.Skip(before)));
        Assert.Throws<InvalidOperationException>(() => Sfx.Load("sounds/none.wav", false));
    }
}
