/*
 * Keeps the favorite recipe keys in memory and mirrors them into one string on the local player's
 * ZDO, joined with '|'. Reads go through Sync, which refreshes from the ZDO at most once a second
 * unless there are unsaved local edits. Toggle and Clear edit the list, mark it dirty and call
 * Save, which clears the flag only when a ZDO was available.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CraftFavorites
{
    // избранные в ZDO игрока, ключ - имя префаба предмета рецепта
    internal static class Favorites
    {
        public const string ZdoKey = "CraftFavorites";

        /// <summary>
        /// All hands out this list itself, so callers see later changes to it.
        /// </summary>
        private static readonly List<string> _items = new List<string>();

        private static float _nextSync;
        private static bool _dirty;

        // опрос ZDO не чаще раза в секунду; несохранённые локальные правки не перезаписываются
        private static void Sync()
        {
            // While dirty, the throttle is skipped but the ZDO copy is not applied, so a Save that
            // found no ZDO leaves the local edits in charge.
            if (Time.unscaledTime < _nextSync && !_dirty) return;
            _nextSync = Time.unscaledTime + 1f;

            ZNetView znv = GetZnv();
            if (znv == null) return;
            string raw = znv.GetZDO().GetString(ZdoKey, "");
            var fromZdo = new List<string>();
            // An empty stored string splits into one empty part, which is dropped, so the result
            // is an empty list.
            foreach (string part in raw.Split('|'))
            {
                if (part.Length > 0) fromZdo.Add(part);
            }

            // локальных правок нет - подгружаем актуальное из ZDO
            if (!_dirty)
            {
                _items.Clear();
                _items.AddRange(fromZdo);
            }
        }

        private static ZNetView GetZnv()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return null;
            ZNetView znv = p.GetComponent<ZNetView>();
            return znv == null || !znv.IsValid() || znv.GetZDO() == null ? null : znv;
        }

        public static List<string> All()
        {
            Sync();
            return _items;
        }

        public static bool IsFav(string key) => All().Contains(key);

        // true = теперь избранный
        public static bool Toggle(string key, int limit)
        {
            Sync();
            if (_items.Contains(key))
            {
                _items.Remove(key);
                _dirty = true;
                Save();
                return false;
            }
            // At the limit nothing changes and false is returned, the same value as a removal.
            // With limit 3 and three keys, a fourth key is refused.
            if (_items.Count >= limit) return false;

            _items.Add(key);
            _dirty = true;
            Save();
            return true;
        }

        public static void Clear()
        {
            _items.Clear();
            _dirty = true;
            Save();
        }

        private static void Save()
        {
            ZNetView znv = GetZnv();
            if (znv != null)
            {
                znv.GetZDO().Set(ZdoKey, string.Join("|", _items));
                _dirty = false;
            }
        }
    }
}
