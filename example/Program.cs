// The example host: plays the host game's part on the stand-ins in stubs/ (a small world, the plug-in
// loaded as BepInEx loads it, one frame after each command) and prints what a player would see.
// Commands come from standard input, one a line; the README lists them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CraftFavorites;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds one small world on the stubs and keeps it in statics, so Main and the tests drive the
/// same player, items and frames through Build, Frame, Wait, Row, Rows and Texts.
/// </summary>
public static class Host
{
    /// <summary>
    /// Each Frame moves Time.unscaledTime on by this much, so one second of Wait is about 20
    /// frames.
    /// </summary>
    public const float Step = 0.05f; // one frame, seconds

    public static Player LocalPlayer;
    public static readonly Dictionary<string, ItemDrop> Items = new Dictionary<string, ItemDrop>();

    public static void Main()
    {
        // Invariant culture makes float.TryParse read "0.6" and the HUD print positions with a
        // dot, whatever the machine's locale.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Build();
        // Reads until standard input ends, and echoes each line first so the output reads as a
        // transcript.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Console.WriteLine("> " + line);
            // RemoveEmptyEntries lets repeated spaces pass; a blank line gives an empty array,
            // which Run reports as an unknown command.
            Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
    }

    /// <summary>
    /// Order matters: ObjectDB must exist before AddRecipe fills it, items before the recipes that
    /// name them, and the local player and InventoryGui must be in place when the plug-in's Awake
    /// runs, since Attach calls Awake at once.
    /// </summary>
    public static void Build()
    {
        ObjectDB.instance = new ObjectDB();
        // Resources are looked up in Items by name, so an item made later would make AddRecipe
        // throw KeyNotFoundException.
        Item("Wood"); Item("Flint"); Item("Resin");
        // One Arrow craft yields 2 and needs 3 Wood and 4 Flint; Item also makes the output, which
        // is how Give can hand out a Club.
        AddRecipe("Arrow", 2, ("Wood", 3), ("Flint", 4));
        AddRecipe("Torch", 1, ("Wood", 1), ("Resin", 1));
        AddRecipe("Club", 1, ("Wood", 10));

        // The ZNetView gives the player the ZDO that PrintHud reads the stored favourites from.
        LocalPlayer = new GameObject("Player", typeof(Player), typeof(ZNetView)).GetComponent<Player>();
        Player.m_localPlayer = LocalPlayer;
        // Seven Wood is below the Club's ten, so the Club recipe starts out uncraftable while
        // Arrow and Torch can be made.
        Give("Wood", 7); Give("Flint", 10); Give("Resin", 2); Give("Club", 1);
        new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();

        // as BepInEx does: the plug-in's Awake binds its settings and patches the game
        new GameObject("BepInEx_Manager").AddComponent<CraftFavoritesPlugin>();
        // One frame at once, so behaviours added during loading get an Update before the first
        // command.
        Frame();
    }

    // an item prefab named NAME, its name the token $item_name, which Localization turns into NAME
    private static ItemDrop Item(string name)
    {
        ItemDrop drop = new GameObject(name, typeof(ItemDrop)).GetComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_icon = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        Localization.instance.m_words["item_" + name.ToLowerInvariant()] = name;
        return Items[name] = drop;
    }

    private static void AddRecipe(string name, int amount, params (string Name, int Amount)[] resources) =>
        ObjectDB.instance.m_recipes.Add(new Recipe
        {
            m_item = Item(name),
            m_amount = amount,
            m_resources = resources.Select(r => new Piece.Requirement { m_resItem = Items[r.Name], m_amount = r.Amount }).ToArray(),
        });

    /// <summary>
    /// The stack shares the prefab's SharedData, so its name matches what CountItems looks for;
    /// each call adds a separate stack and counts sum across them.
    /// </summary>
    public static void Give(string name, int count) =>
        LocalPlayer.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = Items[name].m_itemData.m_shared, m_stack = count });

    public static void Frame(params KeyCode[] pressed) => PlayerLoop.RunFrame(Step, pressed);

    /// <summary>
    /// Runs frames until the summed steps reach seconds; float rounding in the sum may add one
    /// frame.
    /// </summary>
    public static void Wait(float seconds)
    {
        for (float t = 0f; t < seconds; t += Step) Frame();
    }

    /// <summary>
    /// Matches the shown label, so a name unknown to Items or absent from the open list gives null;
    /// with several rows of one label the first wins.
    /// </summary>
    public static Transform Row(string name)
    {
        if (!Items.TryGetValue(name, out ItemDrop item)) return null;
        string label = Localization.instance.Localize(item.m_itemData.m_shared.m_name);
        return Rows().FirstOrDefault(row => row.Find("name").GetComponent<TMP_Text>().text == label);
    }

    public static IEnumerable<Transform> Rows()
    {
        Transform root = InventoryGui.instance.m_recipeListRoot;
        for (int i = 0; i < root.childCount; i++) yield return root.GetChild(i);
    }

    /// <summary>
    /// Depth first, each node's own text ahead of its children's, nulls dropped; the HUD printout
    /// and the tests rely on this order.
    /// </summary>
    public static IEnumerable<TMP_Text> Texts(Transform t) =>
        Enumerable.Range(0, t.childCount).SelectMany(i => Texts(t.GetChild(i))).Prepend(t.GetComponent<TMP_Text>()).Where(text => text != null);

    /// <summary>
    /// Every command ends with one frame except key and wait, which run their own; a failed guard,
    /// such as a bad count, falls to default.
    /// </summary>
    private static void Run(string[] a)
    {
        switch (a.FirstOrDefault())
        {
            // UpdateRecipeList reads the local player's inventory straight away, so this guard
            // must come first.
            case "open" or "upgrade" when Player.m_localPlayer == null:
                Console.WriteLine("no local player: the crafting panel needs one");
                break;
            case "open" or "upgrade":
                InventoryGui.instance.UpdateRecipeList(a[0] == "upgrade");
                foreach (Transform row in Rows())
                {
                    Image star = row.Find("FavStar")?.GetComponent<Image>();
                    string state = star == null ? "no star" : star.color.a >= 1f ? "star marked" : "star unmarked";
                    Console.WriteLine($"  {row.Find("name").GetComponent<TMP_Text>().text}: {state}");
                }
                break;
            case "star" when a.Length == 2:
                // Calls the Button's listeners as a click would; any missing link on the way gives
                // null.
                Button button = Row(a[1])?.Find("FavStar")?.GetComponent<Button>();
                if (button == null) Console.WriteLine($"no star for {a[1]} on the open list");
                else button.onClick.Invoke();
                break;
            case "give" when a.Length == 3 && int.TryParse(a[2], out int count) && Items.ContainsKey(a[1]):
                Give(a[1], count);
                break;
            case "key" when a.Length == 2 && Enum.TryParse(a[1], out KeyCode key):
                Frame(key);
                return;
            case "wait" when a.Length == 2 && float.TryParse(a[1], out float seconds):
                Wait(seconds);
                return;
            case "leave":
                // Only the static is cleared; the Player object and its inventory stay for enter.
                Player.m_localPlayer = null;
                break;
            case "enter":
                Player.m_localPlayer = LocalPlayer;
                break;
            case "hud":
                PrintHud();
                break;
            default:
                Console.WriteLine($"unknown command, or no such item, key or number: {string.Join(' ', a)}");
                break;
        }
        Frame();
    }

    private static void PrintHud()
    {
        FavoritesHud hud = UnityEngine.Object.FindObjectOfType<FavoritesHud>();
        Console.WriteLine(hud == null ? "  HUD: none" : hud.GetComponent<Canvas>().enabled ? "  HUD: shown" : "  HUD: hidden");
        for (int i = 0; hud != null && i < hud.transform.childCount; i++)
        {
            var block = (RectTransform)hud.transform.GetChild(i);
            Console.WriteLine($"  {block.gameObject.name} at ({block.anchoredPosition.x}, {block.anchoredPosition.y}), height {block.rect.height}");
            for (int j = 0; j < block.childCount; j++)
                Console.WriteLine("    " + string.Join("  ", Texts(block.GetChild(j)).Select(t => $"{t.text} {t.color}")));
        }
        Console.WriteLine($"  ZDO {Favorites.ZdoKey} = \"{LocalPlayer.GetComponent<ZNetView>().GetZDO().GetString(Favorites.ZdoKey, "")}\"");
    }
}
