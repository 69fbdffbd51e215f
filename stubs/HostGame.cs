// Plain stand-in for the host game's classes that the plug-in uses (global namespace), not the real game:
// only the members that the plug-in, the example host and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;

    public void Message(MessageHud.MessageType type, string msg)
    {
        MessageHud.m_shown.Add(msg);
        Console.WriteLine($"[Message {type}] {msg}");
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    // every message shown to the player, oldest first
    public static readonly List<string> m_shown = new List<string>();
}

public class ZNetView : MonoBehaviour
{
    // null while the view has no valid ZDO
    public ZDO m_zdo = new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

// the object's saved data
public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public string GetString(string name, string defaultValue) => m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    public void Set(string name, string value) => m_strings[name] = value;
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<Recipe> m_recipes = new List<Recipe>();
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

// sits on a GameObject named as the item's prefab
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;

        public Sprite GetIcon() => m_shared.m_icon;
    }

    public class SharedData
    {
        public string m_name = "";
        public Sprite m_icon;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    // word by token without its '$'
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public TMP_Text m_playerName;
    public RectTransform m_recipeListRoot;

    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();

    // a row of the crafting list: its recipe, the item to upgrade (null on the craft tab) and the row itself
    private record RecipeDataPair(Recipe Recipe, ItemDrop.ItemData ItemData, GameObject InterfaceElement);

    private void Awake()
    {
        instance = this;
        m_playerName = new GameObject("PlayerName", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_playerName.font = new TMP_FontAsset { name = "HostGameFont" };
        m_recipeListRoot = (RectTransform)new GameObject("RecipeList", typeof(RectTransform)).transform;
    }

    // builds the crafting list anew: the craft tab lists every recipe, the upgrade tab every inventory item a recipe makes
    public void UpdateRecipeList(bool upgradeTab)
    {
        foreach (RecipeDataPair old in m_availableRecipes) Destroy(old.InterfaceElement);
        m_availableRecipes.Clear();
        Player player = Player.m_localPlayer;
        Inventory inv = player.GetInventory();
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            bool canCraft = recipe.m_resources.All(r => inv.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);
            if (!upgradeTab) AddRecipeToList(player, recipe, null, canCraft);
            else foreach (ItemDrop.ItemData item in inv.GetAllItems().Where(i => i.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name))
                AddRecipeToList(player, recipe, item, canCraft);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item, bool canCraft)
    {
        var row = new GameObject("RecipeElement", typeof(RectTransform));
        row.transform.SetParent(m_recipeListRoot, false);
        TMP_Text label = new GameObject("name", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        label.transform.SetParent(row.transform, false);
        label.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        label.color = canCraft ? new Color(1f, 1f, 1f) : new Color(0.5f, 0.5f, 0.5f);
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, row));
    }
}
