/*
 * Draws the favorites panel and the stars in the craft list. Every half second of unscaled time,
 * Update asks Favorites for the list and rebuilds the blocks when the joined list differs from the
 * last one. It then refreshes the resource rows and craft counters from the local player's
 * inventory. Each block is built from the first ObjectDB recipe whose produced prefab name matches
 * the favorite key. CreateStar uses that same prefab name as the key it toggles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFavorites
{
    // панель избранных слева сверху: каждый избранный рецепт отдельным блоком (ресурсы + счётчик) и звезда в строке рецепта для переключения
    public class FavoritesHud : MonoBehaviour
    {
        // cached recipe and resource UI controls for a block, refreshed and disposed with the block
        private sealed class BlockRef
        {
            public GameObject Go;
            public string Key;
            /// <summary>
            /// Null when no recipe matched the key; such a block has no rows and no counter label.
            /// </summary>
            public Recipe Recipe;
            public TMP_Text CounterLabel;
            public List<RowRef> Rows = new List<RowRef>();
        }

        private sealed class RowRef
        {
            public TMP_Text Label;
            public string ResName;
            public string ResLocal;
            public int Need;
        }

        /// <summary>
        /// Kept in the same order as the favorites list, which is also their top-to-bottom order on
        /// screen.
        /// </summary>
        private readonly List<BlockRef> _blocks = new List<BlockRef>();
        private float _nextPoll;
        private string _lastFavs;
        private TMP_FontAsset _font;

        // цвета счётчика и строк ресурсов
        private static readonly Color CounterColor = new Color(1f, 0.85f, 0.2f, 1f);
        private static readonly Color CounterZeroColor = new Color(0.6f, 0.6f, 0.6f, 1f);
        private static readonly Color OkColor = new Color(0.55f, 1f, 0.5f);
        private static readonly Color LackColor = new Color(1f, 0.55f, 0.4f);

        private void Update()
        {
            // The canvas follows the setting, and while it is hidden no polling happens, so the
            // counts stay as last drawn.
            bool show = CraftFavoritesPlugin.CfgShowHud.Value;
            Canvas canvas = GetComponent<Canvas>();
            if (canvas.enabled != show) canvas.enabled = show;
            if (!show || Time.unscaledTime < _nextPoll) return;
            // Unscaled time keeps polling going even when the game's time scale is zero.
            _nextPoll = Time.unscaledTime + 0.5f;

            List<string> favs = Favorites.All();
            // The joined string is compared so blocks are rebuilt only when the favourite set or
            // its order changes, or while ObjectDB is missing; counts refresh on every poll.
            string sig = string.Join("|", favs);
            if (sig != _lastFavs)
            {
                _lastFavs = sig;
                RebuildBlocks(favs);
            }
            UpdateCounts();
        }

        // масштаб панели из конфига (иконки и текст)
        private float Scale => CraftFavoritesPlugin.CfgHudScale.Value;

        /// <summary>
        /// Borrows the font of the inventory name label once InventoryGui exists. Until then it
        /// returns null and texts keep the TextMeshPro default.
        /// </summary>
        private TMP_FontAsset Font()
        {
            if (_font == null && InventoryGui.instance != null)
            {
                _font = InventoryGui.instance.m_playerName.font; // тот же шрифт, что и в UI игры
            }
            return _font;
        }

        private TMP_Text MakeText(GameObject parent, string text, float fontSize, Color color)
        {
            var go = new GameObject("text", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent.transform, false);
            var tm = go.GetComponent<TextMeshProUGUI>();
            TMP_FontAsset f = Font();
            if (f != null) tm.font = f;
            tm.text = text;
            tm.fontSize = fontSize;
            tm.color = color;
            tm.fontStyle = FontStyles.Bold;
            tm.enableWordWrapping = false;
            tm.raycastTarget = false;
            return tm;
        }

        private Image MakeIcon(GameObject parent, Sprite sprite, float size)
        {
            var go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent.transform, false);
            // Equal min and preferred sizes make the layout groups give the icon a fixed square.
            var le = go.AddComponent<LayoutElement>();
            le.minWidth = le.minHeight = le.preferredWidth = le.preferredHeight = size;
            var img = go.GetComponent<Image>();
            if (sprite != null) img.sprite = sprite;
            img.preserveAspect = true;
            return img;
        }

        private GameObject MakeBlock(string key)
        {
            var block = new GameObject("FavBlock_" + key, typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            block.transform.SetParent(transform, false);
            block.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.6f);
            var vlg = block.GetComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childForceExpandHeight = vlg.childForceExpandWidth = false;
            float s = Scale;
            // Padding and spacing grow with the scale; at the default 2.0 the block gets 20 px
            // padding at the sides and 16 px at top and bottom.
            vlg.padding = new RectOffset(Mathf.RoundToInt(10 * s), Mathf.RoundToInt(10 * s), Mathf.RoundToInt(8 * s), Mathf.RoundToInt(8 * s));
            vlg.spacing = 4f * s;
            // The fitter sizes the block to its content, so its height depends on how many
            // requirement rows it holds.
            var fit = block.GetComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            return block;
        }

        private void RebuildBlocks(List<string> favs)
        {
            // All old blocks are dropped and recreated, so a rebuild also picks up changed scale
            // and offsets.
            foreach (BlockRef b in _blocks) Destroy(b.Go);
            _blocks.Clear();

            // Without ObjectDB no block is built; the signature is forgotten so the next poll tries again.
            ObjectDB db = ObjectDB.instance;
            if (db == null) { _lastFavs = null; return; }

            float s = Scale;
            foreach (var key in favs)
            {
                Recipe recipe = null;
                // Linear scan of all recipes; when several produce a prefab with this name, the
                // first one wins.
                foreach (Recipe r in db.m_recipes)
                {
                    if (r != null && r.m_item != null && r.m_item.gameObject.name == key) { recipe = r; break; }
                }

                GameObject block = MakeBlock(key);
                var entry = new BlockRef { Key = key, Go = block, Recipe = recipe };
                _blocks.Add(entry);

                // An unmatched key still gets a block with a notice and keeps its place in the
                // column. It has no rows or counter, so UpdateCounts skips it.
                if (recipe == null || recipe.m_item == null)
                {
                    MakeText(block, "Избранный рецепт не найден", 14f * s, new Color(1f, 0.8f, 0.4f));
                    continue;
                }

                GameObject titleRow = new GameObject("title", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                titleRow.transform.SetParent(block.transform, false);
                var titleHlg = titleRow.GetComponent<HorizontalLayoutGroup>();
                titleHlg.childForceExpandHeight = titleHlg.childForceExpandWidth = false;
                titleHlg.spacing = 8f * s;
                MakeIcon(titleRow, recipe.m_item.m_itemData.GetIcon(), 32f * s);
                MakeText(titleRow, Localize(recipe.m_item.m_itemData.m_shared.m_name), 18f * s, new Color(1f, 0.95f, 0.75f));
                entry.CounterLabel = MakeText(titleRow, "", 18f * s, CounterColor);

                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    // Requirements without an item, or with a zero or negative amount, are left
                    // out of both the rows and the count.
                    if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                    string resName = req.m_resItem.m_itemData.m_shared.m_name;
                    string local = Localize(resName);
                    // ряд иконки + надпись, позже обновляется в UpdateCounts
                    GameObject reqRow = new GameObject("req", typeof(RectTransform), typeof(HorizontalLayoutGroup));
                    reqRow.transform.SetParent(block.transform, false);
                    var hlg = reqRow.GetComponent<HorizontalLayoutGroup>();
                    hlg.childForceExpandHeight = hlg.childForceExpandWidth = false;
                    hlg.spacing = 8f * s;
                    MakeIcon(reqRow, req.m_resItem.m_itemData.GetIcon(), 26f * s);
                    TMP_Text label = MakeText(reqRow, $"0/{req.m_amount} {local}", 16f * s, new Color(0.9f, 0.9f, 0.9f));
                    entry.Rows.Add(new RowRef { Label = label, ResName = resName, ResLocal = local, Need = req.m_amount });
                }

                // Forcing the layout now makes rect.height valid for the stacking loop below,
                // which runs in the same frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)block.transform);
            }

            // блоки сплошной колонкой слева сверху
            float top = Mathf.Max(0f, CraftFavoritesPlugin.CfgTopOffset.Value);
            float x = Mathf.Max(0f, CraftFavoritesPlugin.CfgHudX.Value);
            // Blocks hang from the top-left corner with a top-left pivot, so y is negative. Each
            // block is placed, then y drops by its height plus a gap. With TopOffset 250, scale 2
            // and a first block 100 px tall, the first sits at -250 and the second at -366.
            float y = -top;
            foreach (BlockRef entry in _blocks)
            {
                RectTransform rt = (RectTransform)entry.Go.transform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x, y);
                y -= rt.rect.height + 8f * Scale;
            }
        }

        // число крафтов = min(в инвентаре / нужно) по ресурсам, умноженное на выход рецепта
        private void UpdateCounts()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;

            foreach (BlockRef entry in _blocks)
            {
                // Takes the minimum of have/need over the rows. For example, 10 held against 4
                // needed gives 2, and 3 held against 2 needed gives 1, so craftable is 1; a recipe
                // amount of 3 then shows ×3.
                int craftable = int.MaxValue;
                foreach (RowRef r in entry.Rows)
                {
                    int have = inv.CountItems(r.ResName);
                    r.Label.text = $"{have}/{r.Need} {r.ResLocal}";
                    // A row turns to the lacking color as soon as the held amount falls below one
                    // craft's need.
                    r.Label.color = have >= r.Need ? OkColor : LackColor;
                    if (r.Need > 0) craftable = Math.Min(craftable, have / r.Need);
                }
                if (entry.CounterLabel == null) continue;
                // A block with no counted requirements leaves craftable at int.MaxValue, which is
                // shown as zero rather than as a huge number.
                int crafts = craftable == int.MaxValue ? 0 : craftable;
                // Recipe amounts below one count as one, and the integer division above has
                // already dropped partial crafts.
                int perCraft = entry.Recipe != null ? Math.Max(1, entry.Recipe.m_amount) : 1;
                int total = crafts * perCraft;
                entry.CounterLabel.text = "×" + total;
                entry.CounterLabel.color = total > 0 ? CounterColor : CounterZeroColor;
            }
        }

        /// <summary>
        /// Only tokens starting with '$' go through the game's localization; other strings and null
        /// come back unchanged.
        /// </summary>
        private static string Localize(string token)
        {
            if (token != null && token.StartsWith("$"))
            {
                return Localization.instance.Localize(token);
            }
            return token;
        }

        // звезда на строке рецепта в списке крафта
        public static void CreateStar(GameObject row, Recipe recipe)
        {
            // A row that already has a star is left alone, so repeated calls add only one star.
            if (row.transform.Find("FavStar") != null) return;

            // The prefab name is the same key that RebuildBlocks matches against ObjectDB recipes.
            string key = recipe.m_item.gameObject.name;
            bool fav = Favorites.IsFav(key);

            var go = new GameObject("FavStar", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(row.transform, false);
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(-7f, 0f);
            rt.sizeDelta = new Vector2(20f, 20f);

            var img = go.GetComponent<Image>();
            img.sprite = StarSprite();
            // The tint is set from the state at creation and afterwards changes only through this
            // star's own clicks.
            img.color = fav ? new Color(1f, 0.85f, 0.2f, 1f) : new Color(1f, 1f, 1f, 0.25f);

            var btn = go.GetComponent<Button>();
            btn.transition = Selectable.Transition.ColorTint;
            // The lambda captures key and img. Toggle's result decides both the new tint and the
            // center-screen message, and the limit is read at click time.
            btn.onClick.AddListener(() =>
            {
                bool nowFav = Favorites.Toggle(key, CraftFavoritesPlugin.CfgLimit.Value);
                img.color = nowFav ? new Color(1f, 0.85f, 0.2f, 1f) : new Color(1f, 1f, 1f, 0.25f);
                Player p = Player.m_localPlayer;
                if (p != null)
                {
                    if (nowFav) p.Message(MessageHud.MessageType.Center, "Добавлено в избранное (HUD слева сверху)");
                    else p.Message(MessageHud.MessageType.Center, "Убрано из избранного");
                }
            });

            // As the last child, it is drawn after its siblings and so appears above them.
            go.transform.SetAsLastSibling(); // поверх иконки рецепта
        }

        private static Sprite _starSprite;

        // пятиконечная звезда процедурно
        private static Sprite StarSprite()
        {
            if (_starSprite != null) return _starSprite;

            const int size = 32;
            float cx = (size - 1) / 2f;
            float cy = (size - 1) / 2f;
            float radius = size / 2f - 1.5f;
            float inner = radius * 0.42f;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - cx;
                    float dy = y - cy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float angle = Mathf.Atan2(dy, dx) + Mathf.PI; // 0..2PI
                    float seg = angle / (2f * Mathf.PI) * 5f;     // 5 секторов = 5 лучей
                    float t = Mathf.Abs(seg - Mathf.Floor(seg) - 0.5f) * 2f; // 0 на вершине луча, 1 во впадине
                    float bound = Mathf.Lerp(radius, inner, t);
                    float a = dist <= bound ? 1f : 0f;
                    // Pixels are white with alpha 0 or 1, so the Image color alone sets the star's
                    // tint.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            // Apply pushes the SetPixel writes to the texture the sprite draws from.
            tex.Apply();
            _starSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _starSprite;
        }
    }
}
