/*
 * Sets up the configuration and applies every Harmony patch in Awake. Update then keeps a
 * full-screen overlay canvas, which carries FavoritesHud, alive only while a local player exists.
 * The canvas is destroyed as soon as Player.m_localPlayer is null and is built anew on the first
 * frame a player appears. Update also watches the clear hotkey and empties the favorites through
 * Favorites.Clear.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CraftFavorites
{
    // избранные рецепты слева сверху, каждый по отдельному блоку; звезда в строке рецепта переключает избранное
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CraftFavoritesPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "SYVALIX.CraftFavorites";
        public const string PluginName = "CraftFavorites";
        public const string PluginVersion = "1.6.0";

        /// <summary>
        /// Assigned in Awake so static code can reach the plugin object and its logger without
        /// holding a reference.
        /// </summary>
        internal static CraftFavoritesPlugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        // максимум избранных рецептов
        internal static ConfigEntry<int> CfgLimit;
        // показывать панель избранного
        internal static ConfigEntry<bool> CfgShowHud;
        // хоткей очистки всех избранных рецептов
        internal static ConfigEntry<KeyboardShortcut> CfgClearKey;
        // масштаб панели (иконки и текст)
        internal static ConfigEntry<float> CfgHudScale;
        // отступ блоков слева, пиксели
        internal static ConfigEntry<float> CfgHudX;
        // отступ блоков сверху, пиксели от верхнего края вниз
        internal static ConfigEntry<float> CfgTopOffset;

        /// <summary>
        /// Root of the HUD canvas; null whenever there is no local player.
        /// </summary>
        private GameObject _hud;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Read on each star click through Toggle. Lowering it keeps favorites already beyond
            // it and only blocks new additions while the count is at or above it.
            CfgLimit = Config.Bind("General", "Limit", 3,
                "Максимум избранных рецептов / Max favorited recipes");
            CfgShowHud = Config.Bind("HUD", "Show", true,
                "Показывать панель избранного слева сверху / Show the favorites panel top-left");
            CfgHudScale = Config.Bind("HUD", "HudScale", 2.0f,
                "Масштаб панели избранного (иконки и текст) / HUD panel scale (icons and text)");
            CfgHudX = Config.Bind("HUD", "HudX", 18f,
                "Отступ блоков слева, пиксели / Blocks offset from left edge, pixels");
            // Negative values are clamped to zero, and the position takes effect only when the
            // blocks are rebuilt.
            CfgTopOffset = Config.Bind("HUD", "TopOffset", 250f,
                "Отступ блоков от ВЕРХНЕГО края ВНИЗ, пиксели. Только положительное число / Blocks offset DOWN from the top edge, pixels. Positive only");
            CfgClearKey = Config.Bind("Hotkeys", "ClearAll",
                new KeyboardShortcut(KeyCode.F10), "Очистить все избранные рецепты / Clear all favorites");

            // PatchAll picks up every [HarmonyPatch] class in this assembly, including the
            // AddRecipeToList postfix that adds the stars.
            new Harmony(PluginGuid).PatchAll(typeof(CraftFavoritesPlugin).Assembly);
            Log.LogInfo($"[CraftFavorites] {PluginVersion} загружен");
        }

        private void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (_hud != null) { Destroy(_hud); _hud = null; }
                return;
            }

            if (_hud == null)
            {
                // screen space overlay поверх всего
                _hud = new GameObject("CraftFavoritesHUD",
                    typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
                // The canvas survives scene loads, so the player check above is the only thing
                // that ends it.
                DontDestroyOnLoad(_hud);
                RectTransform rt = (RectTransform)_hud.transform;
                // Anchors of 0..1 with zero offsets stretch the canvas over the whole screen.
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                Canvas c = _hud.GetComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 40;
                _hud.AddComponent<FavoritesHud>();
            }

            // The count check keeps the hotkey and its message silent when there is nothing to
            // clear.
            if (CfgClearKey.Value.IsDown() && Favorites.All().Count > 0)
            {
                Favorites.Clear();
                p.Message(MessageHud.MessageType.Center, "Избранные рецепты очищены");
                Log.LogInfo("[CraftFavorites] Избранные очищены хоткеем");
            }
        }
    }
}
