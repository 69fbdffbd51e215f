using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CraftFavorites
{
    // Пост-фикс AddRecipeToList ставит звезду избранного на только что добавленную
    // строку списка крафта; строки с item != null звезду не получают.
    [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
    internal static class AddRecipeToList_Patch
    {
        // приватное поле m_availableRecipes достаётся через рефлексию
        private static readonly FieldInfo RecipesField =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

        // ошибка звезды не должна ронять список крафта - один раз заметно, дальше тихо
        private static bool _starErrorLogged;

        /// <summary>
        /// Runs after the game adds a row to the crafting list. It must never throw back into the
        /// list build, so every error is caught below.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Recipe recipe, ItemDrop.ItemData item)
        {
            try
            {
                // строки с item != null звезду не получают
                if (item != null) return;

                // последний элемент списка - только что созданная строка:
                // у нее есть элемент UIElement с InterfaceElement (GameObject строки)
                if (RecipesField.GetValue(__instance) is not System.Collections.IList list || list.Count <= 0) return;
                // The newest row is taken to be the last list element, so this relies on the
                // postfix running straight after the row was appended.
                object last = list[list.Count - 1];
                // The property is looked up on the element's runtime type. If it is missing or not
                // a GameObject, no star is added and nothing is logged.
                var iface = AccessTools.Property(last.GetType(), "InterfaceElement")?.GetValue(last);
                if (iface is GameObject row) FavoritesHud.CreateStar(row, recipe);
            }
            catch (Exception e)
            {
                // The warning is logged only once per session. After that, star errors are
                // swallowed so a repeating failure cannot flood the log every time the list is
                // rebuilt.
                if (!_starErrorLogged)
                {
                    _starErrorLogged = true;
                    Debug.LogWarning($"[CraftFavorites] ошибка звезды (дальше не повторяется): {e}");
                }
            }
        }
    }
}
