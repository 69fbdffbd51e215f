/*
 * Runs xUnit tests of the favourites plug-in on the example host's world. The static constructor
 * wipes any settings folder, builds the world once and records the settings Awake bound; the
 * instance constructor, run before each test, puts the local player back, clears the favourites
 * and runs a frame. Tests act as a player would, by opening the crafting list, clicking star
 * buttons and pressing keys through Host.Frame, or reach past the plug-in by writing the ZDO,
 * config values or ObjectDB directly. They check the stored ZDO string, star colours and texture,
 * the HUD blocks and the messages shown, and put changed settings and objects back in finally
 * blocks.
 */
using System;
using System.IO;
using System.Linq;
using CraftFavorites;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// One world for all, built and loaded as the example host does it: the plug-in keeps static state and
// patches once, so these tests run one after another, each from an empty favourites list.
public class CraftFavoritesTests
{
    /// <summary>
    /// Gold is the colour a marked star must have; Ok and Lack are the colours expected on a
    /// requirement line with enough or too few items.
    /// </summary>
    private static readonly Color Gold = new Color(1f, 0.85f, 0.2f, 1f);
    private static readonly Color Ok = new Color(0.55f, 1f, 0.5f), Lack = new Color(1f, 0.55f, 0.4f);

    // the six settings as Awake bound them
    private static readonly (int, bool, float, float, float, string) Loaded;

    static CraftFavoritesTests()
    {
        // no settings file from an earlier run: Awake writes one with the defaults
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Host.Build();
        Loaded = (CraftFavoritesPlugin.CfgLimit.Value, CraftFavoritesPlugin.CfgShowHud.Value, CraftFavoritesPlugin.CfgHudScale.Value,
            CraftFavoritesPlugin.CfgHudX.Value, CraftFavoritesPlugin.CfgTopOffset.Value, CraftFavoritesPlugin.CfgClearKey.Value.ToString());
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so this runs before every one, undoing a local
    /// player left null by an earlier test.
    /// </summary>
    public CraftFavoritesTests()
    {
        Player.m_localPlayer = Host.LocalPlayer;
        Favorites.Clear();
        Host.Frame();
    }

    /// <summary>
    /// The raw favourites string, names joined by '|' in click order, as "Club|Arrow"; "" when
    /// nothing is stored.
    /// </summary>
    private static string Stored => Host.LocalPlayer.GetComponent<ZNetView>().GetZDO().GetString(Favorites.ZdoKey, "");

    private static void Open(bool upgradeTab = false) => InventoryGui.instance.UpdateRecipeList(upgradeTab);

    private static Transform Star(string name) => Host.Row(name).Find("FavStar");

    private static void Click(string name) => Star(name).GetComponent<Button>().onClick.Invoke();

    private static RectTransform[] Blocks()
    {
        Transform hud = UnityEngine.Object.FindObjectOfType<FavoritesHud>().transform;
        return Enumerable.Range(0, hud.childCount).Select(i => (RectTransform)hud.GetChild(i)).ToArray();
    }

    [Fact]
    public void Load_BindsTheSixSettingsWithDefaults_AndPatchesTheCraftingList()
    {
        Assert.Equal((3, true, 2f, 18f, 250f, "F10"), Loaded);
        Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), "AddRecipeToList"));
        Assert.Equal(CraftFavoritesPlugin.PluginGuid, patches.Postfixes.Single().owner);
    }

    [Fact]
    public void Star_OnceOnEachCraftRow_NoneOnUpgradeRows()
    {
        Open();
        // A second CreateStar on the Arrow row must add no star, so each of the three craft rows
        // keeps a count of 1.
        FavoritesHud.CreateStar(Host.Row("Arrow").gameObject, ObjectDB.instance.m_recipes[0]);
        Assert.Equal(new[] { 1, 1, 1 }, Host.Rows().Select(r => Enumerable.Range(0, r.childCount).Count(i => r.GetChild(i).gameObject.name == "FavStar")));
        Open(upgradeTab: true);
        // The player carries one Club, so the upgrade tab has a single row.
        Assert.Null(Host.Rows().Single().Find("FavStar"));
    }

    [Fact]
    public void Toggle_ClickAddsInClickOrder_SecondClickRemoves_LimitAddsNoMore()
    {
        Open();
        Click("Club");
        Click("Arrow");
        Assert.Equal("Club|Arrow", Stored);
        Assert.Equal(Gold, Star("Arrow").GetComponent<Image>().color);
        Click("Club");
        Assert.Equal("Arrow", Stored);
        Assert.NotEqual(Gold, Star("Club").GetComponent<Image>().color);

        int limit = CraftFavoritesPlugin.CfgLimit.Value;
        // With Arrow already stored, a limit of 1 leaves no room for Torch.
        CraftFavoritesPlugin.CfgLimit.Value = 1;
        try { Click("Torch"); }
        finally { CraftFavoritesPlugin.CfgLimit.Value = limit; }
        Assert.Equal("Arrow", Stored);
        Assert.NotEqual(Gold, Star("Torch").GetComponent<Image>().color);
    }

    [Fact]
    public void Hud_ABlockPerFavourite_WithCountsAndColours_StackedFromTheTopOffset()
    {
        Open();
        // favourites stored while the world's recipes are not there yet get their blocks once they are
        ObjectDB db = ObjectDB.instance;
        ObjectDB.instance = null;
        try { Host.Wait(0.6f); Click("Arrow"); Click("Club"); Host.Wait(0.6f); }
        finally { ObjectDB.instance = db; }
        Host.Wait(0.6f);
        RectTransform[] blocks = Blocks();
        Assert.Equal(new[] { "FavBlock_Arrow", "FavBlock_Club" }, blocks.Select(b => b.gameObject.name));
        // 7 of 3 and 10 of 4 give 2 crafts of an output of 2
        Assert.Equal(new[] { "Arrow", "×4", "7/3 Wood", "10/4 Flint" }, Host.Texts(blocks[0]).Select(t => t.text));
        Assert.Equal(new[] { Ok, Ok }, Host.Texts(blocks[0]).Skip(2).Select(t => t.color));
        // Club needs 10 Wood and the player has 7, so its one line shows the lacking colour.
        Assert.Equal(("7/10 Wood", Lack), Host.Texts(blocks[1]).Select(t => (t.text, t.color)).Last());
        Assert.Equal(new Vector2(18f, -250f), blocks[0].anchoredPosition);
        // The second block sits below the first by the first's height plus a 16-unit gap.
        Assert.Equal(new Vector2(18f, -250f - blocks[0].rect.height - 16f), blocks[1].anchoredPosition);

        Host.LocalPlayer.GetComponent<ZNetView>().GetZDO().Set(Favorites.ZdoKey, "Ghost");
        // Over a second passes so the changed ZDO is read again, which ZdoRead below shows is
        // needed.
        Host.Wait(1.1f);
        Assert.Equal("Избранный рецепт не найден", Host.Texts(Blocks().Single()).Single().text);

        CraftFavoritesPlugin.CfgShowHud.Value = false;
        try { Host.Frame(); }
        finally { CraftFavoritesPlugin.CfgShowHud.Value = true; }
        // Hiding disables the HUD's Canvas; the HUD object itself stays.
        Assert.False(UnityEngine.Object.FindObjectOfType<FavoritesHud>().GetComponent<Canvas>().enabled);
    }

    [Fact]
    public void ClearKey_ClearsTheFavouritesWithAMessage_AndDoesNothingWithNone()
    {
        Open();
        Click("Torch");
        int shown = MessageHud.m_shown.Count;
        Host.Frame(KeyCode.F10);
        Assert.Equal("", Stored);
        Assert.Equal("Избранные рецепты очищены", MessageHud.m_shown.Skip(shown).Single());
        // A second press with nothing stored adds no message.
        Host.Frame(KeyCode.F10);
        Assert.Equal(shown + 1, MessageHud.m_shown.Count);
    }

    [Fact]
    public void Hud_GoesWithTheLocalPlayer_AndANewOneComesWithThePlayerBack()
    {
        FavoritesHud first = UnityEngine.Object.FindObjectOfType<FavoritesHud>();
        Assert.NotNull(first);
        Player.m_localPlayer = null;
        // One frame without a local player is enough for the HUD to be gone.
        Host.Frame();
        Assert.Null(UnityEngine.Object.FindObjectOfType<FavoritesHud>());
        Player.m_localPlayer = Host.LocalPlayer;
        Host.Frame();
        // The HUD that comes back is a new object, not the old one brought back.
        Assert.NotSame(first, Assert.IsType<FavoritesHud>(UnityEngine.Object.FindObjectOfType<FavoritesHud>()));
    }

    [Fact]
    public void ZdoRead_AValueWrittenThereShowsAfterASecond_NotBefore()
    {
        // with the HUD hidden nothing else reads, so the read below starts the second
        CraftFavoritesPlugin.CfgShowHud.Value = false;
        try
        {
            // Over a second passes first, so no earlier read still holds.
            Host.Wait(1.1f);
            Favorites.All();
            Host.LocalPlayer.GetComponent<ZNetView>().GetZDO().Set(Favorites.ZdoKey, "Torch");
            // At 0.9 s the value read before the write still holds; at 1.1 s in all, Torch shows.
            Host.Wait(0.9f);
            Assert.Empty(Favorites.All());
            Host.Wait(0.2f);
            Assert.Equal(new[] { "Torch" }, Favorites.All());
        }
        finally { CraftFavoritesPlugin.CfgShowHud.Value = true; }
    }

    [Fact]
    public void Save_WithoutAValidZdo_KeepsTheEditOverTheZdo_AndWritesItLater()
    {
        ZNetView view = Host.LocalPlayer.GetComponent<ZNetView>();
        ZDO zdo = view.m_zdo;
        Open();
        view.m_zdo = null;
        // The click comes while there is no valid ZDO; afterwards the ZDO gets Torch from outside
        // the plug-in.
        Click("Arrow");
        view.m_zdo = zdo;
        zdo.Set(Favorites.ZdoKey, "Torch");
        Host.Wait(1.1f);
        // Even past a second, the kept edit wins over the ZDO's Torch.
        Assert.Equal(new[] { "Arrow" }, Favorites.All());
        Click("Club");
        // The next save writes the kept Arrow together with the new Club.
        Assert.Equal("Arrow|Club", Stored);
    }

    [Fact]
    public void StarSprite_FiveRaysAroundAnOpaqueCentre_ClearCorners()
    {
        Open();
        Texture2D tex = Star("Arrow").GetComponent<Image>().sprite.texture;
        Assert.Equal(1f, tex.GetPixel(16, 16).a);
        Assert.All(new[] { (0, 0), (31, 0), (0, 31), (31, 31) }, p => Assert.Equal(0f, tex.GetPixel(p.Item1, p.Item2).a));
        // on a circle between the notches and the tips, each opaque run is a ray
        float[] ring = Enumerable.Range(0, 72).Select(i => tex.GetPixel(
            (int)MathF.Round(15.5f + 10f * MathF.Cos(i * MathF.PI / 36f)), (int)MathF.Round(15.5f + 10f * MathF.Sin(i * MathF.PI / 36f))).a).ToArray();
        // The ring has 72 samples, one every 5° (π/36) at radius 10 about the centre; a ray is
        // counted where a sample is opaque and the one before it, wrapping from 0 to 71, is clear,
        // so each run counts once.
        Assert.Equal(5, Enumerable.Range(0, 72).Count(i => ring[i] == 1f && ring[(i + 71) % 72] == 0f));
    }

    [Fact]
    public void StarError_IsLoggedOnce_AndTheListStillBuilds()
    {
        // an item on no GameObject: its star throws
        var broken = new Recipe { m_item = new ItemDrop() };
        // Inserted first, so its row comes first and the three working recipes follow.
        ObjectDB.instance.m_recipes.Insert(0, broken);
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // The console is redirected to catch the log and is put back in finally, even if Open
        // throws.
        Console.SetOut(log);
        try
        {
            Open();
            // The list is built twice, yet the error must be logged once.
            Open();
        }
        finally
        {
            Console.SetOut(console);
            ObjectDB.instance.m_recipes.Remove(broken);
        }
        Assert.Equal(new[] { false, true, true, true }, Host.Rows().Select(r => r.Find("FavStar") != null));
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("ошибка звезды"));
    }
}
