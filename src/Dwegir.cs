/*
 * A single static pouch inventory belongs to one player at a time. While the race check holds,
 * Tick loads it from the player's custom data, and once the check fails it empties the pouch. The
 * Save and OnDeath prefixes either serialize the pouch or dump its contents, and the GUI postfix
 * draws it in a cloned copy of the player grid. Crafting is split across a prefix and a postfix
 * that share static state: the prefix snapshots the inventory and the upgrade item's quality, and
 * the postfix compares against them to find and tag what was made.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OriginalRaces
{
    // Dvergr: their skill at the forge.
    //  1. Crafted items get extra maximum durability and start fully repaired.
    //  2. Upgrade rolls get improved odds.
    //  3. A second, small pouch (2 wide) that holds real items on their person - saved with
    //     the character and weighing only a fraction of its contents. At death, or when the race
    //     changes, the pouch is emptied into the inventory first.
    internal static class Dwegir
    {
        /// <summary>
        /// Items carrying this custom-data key get the durability multiplier; only the key's
        /// presence is checked, not its value.
        /// </summary>
        private const string CraftedKey = "RotR.Dwegir";
        /// <summary>
        /// Player custom-data key holding the pouch as a base64-encoded ZPackage.
        /// </summary>
        private const string PouchKey = "RotR.Pouch";

        /// <summary>
        /// Pouch and pouchOwner go together: every pouch method checks that the owner matches
        /// before touching or saving the pouch.
        /// </summary>
        internal static Inventory Pouch;
        private static Player pouchOwner;
        private static InventoryGrid pouchGrid;
        /// <summary>
        /// Filled by the Craft prefix and cleared by its postfix, so each value lives for one
        /// DoCrafting call.
        /// </summary>
        private static HashSet<ItemDrop.ItemData> before;
        private static int upgradeQuality;

        private static bool IsDwegir(Player p) => p != null && Effects.Is(p, r => r.Pouch);

        /// <summary>
        /// Returns the cached pouch when it already belongs to p; otherwise it builds a fresh 2x1
        /// inventory and loads any saved data into it.
        /// </summary>
        private static Inventory EnsurePouch(Player p)
        {
            if (Pouch != null && pouchOwner == p) return Pouch;
            Pouch = new Inventory("Dwegir pouch", null, 2, 1);
            pouchOwner = p;
            if (p.m_customData.TryGetValue(PouchKey, out string data) && !string.IsNullOrEmpty(data))
            {
                // Bad base64 or a failed load is only logged, and the player keeps an empty pouch.
                try { Pouch.Load(new ZPackage(Convert.FromBase64String(data))); }
                catch (Exception e) { Plugin.Log.LogWarning("Could not read the Dwegir pouch: " + e.Message); }
            }
            return Pouch;
        }

        private static void Store(Player p)
        {
            // Writes the whole pouch each time, replacing the previous saved string.
            if (Pouch == null || pouchOwner != p) return;
            ZPackage pkg = new ZPackage();
            Pouch.Save(pkg);
            p.m_customData[PouchKey] = Convert.ToBase64String(pkg.GetArray());
        }

        /// <summary>Dump the pouch out - into the inventory, else at their feet - and store it.</summary>
        private static void Empty(Player p, string why)
        {
            // An empty pouch returns before Store, so nothing is rewritten.
            if (Pouch == null || pouchOwner != p || Pouch.NrOfItems() == 0) return;
            Inventory host = p.GetInventory();
            // Iterates over a copy because RemoveItem changes the pouch's own item list.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(Pouch.GetAllItems()))
            {
                Pouch.RemoveItem(item);
                // If the inventory has no room, the stack is dropped one unit above the player's
                // position.
                if (!host.AddItem(item))
                    ItemDrop.DropItem(item, item.m_stack, p.transform.position + Vector3.up, Quaternion.identity);
            }
            Store(p);
            Plugin.Log.LogInfo("Dwegir pouch emptied (" + why + ").");
        }

        internal static void Tick(Player p)
        {
            // After emptying, Pouch stays set for this owner, so later calls reach Empty again but
            // return at once because it holds nothing.
            if (IsDwegir(p)) EnsurePouch(p);
            else if (Pouch != null && pouchOwner == p) Empty(p, "not Dwegir");
        }


        [HarmonyPatch(typeof(Player), "Save")]
        private static class SavePouch
        {
            /// <summary>
            /// Running as a prefix puts the pouch into custom data before the player's data is
            /// written.
            /// </summary>
            private static void Prefix(Player __instance) => Dwegir.Store(__instance);
        }

        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class DeathPouch
        {
            /// <summary>
            /// The pouch exists only for the local player, so other players' deaths are skipped.
            /// </summary>
            private static void Prefix(Player __instance)
            { if (__instance == Player.m_localPlayer) Dwegir.Empty(__instance, "death"); }
        }

        [HarmonyPatch(typeof(Inventory), "GetTotalWeight")]
        private static class PouchWeight
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Inventory __instance, ref float __result)
            {
                Player lp = Player.m_localPlayer;
                if (lp == null || Pouch == null || pouchOwner != lp) return;
                // Only the local player's own inventory is adjusted. The pouch's own
                // GetTotalWeight call also passes through here and returns at this check, so it
                // does not add to itself.
                if (__instance != lp.GetInventory()) return;
                // Example: a pouch weighing 20 with factor 0.25 adds 5. The clamp limits the
                // factor to 0..1, so 1.5 counts the full 20.
                __result += Pouch.GetTotalWeight() * Mathf.Clamp01(Plugin.PouchWeightFactor.Value);
            }
        }

        // ------------------------------------------------------------------ crafting
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgrade =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class Craft
        {
            private static void Prefix(InventoryGui __instance, Player player)
            {
                // Everything held before crafting; afterwards, any item not in this set counts as
                // new.
                before = player != null ? new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()) : null;
                // A craft that aborts (missing materials) leaves the upgrade item's quality as it was.
                upgradeQuality = CraftUpgrade(__instance) != null ? CraftUpgrade(__instance).m_quality : 0;
            }

            [HarmonyPriority(Priority.Low)]
            private static void Postfix(InventoryGui __instance, Player player)
            {
                // With no snapshot or the wrong race, the state is cleared and nothing is tagged.
                if (before == null || !Dwegir.IsDwegir(player)) { before = null; return; }
                List<ItemDrop.ItemData> crafted = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    // The crafter ID test leaves out new items the player did not make.
                    if (!before.Contains(item) && item.m_crafterID == player.GetPlayerID()) crafted.Add(item);
                }
                ItemDrop.ItemData upgraded = CraftUpgrade(__instance);
                // An upgrade changes the existing item in place, so it is not new and is taken
                // from the GUI field instead, once its quality has risen.
                if (upgraded != null && upgraded.m_quality > upgradeQuality && !crafted.Contains(upgraded)) crafted.Add(upgraded);

                foreach (ItemDrop.ItemData item in crafted)
                {
                    // Items without durability get no tag.
                    if (!item.m_shared.m_useDurability) continue;
                    if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
                    // The tag stays with the item's custom data, so the Durability postfix keeps
                    // boosting it after saving and reloading.
                    item.m_customData[CraftedKey] = "1";
                    // Full repair on every craft, upgraded or not.
                    item.m_durability = item.GetMaxDurability();
                    Plugin.Log.LogInfo("Dwegir craft: " + item.m_shared.m_name + " max durability " + item.GetMaxDurability().ToString("0"));
                }
                before = null;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", typeof(int))]
        private static class Durability
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Example: with 25 percent, a max of 200 becomes 250. The craft postfix tags the
                // item before repairing it, so the repair already fills to the boosted max.
                if (__instance.m_customData != null && __instance.m_customData.ContainsKey(CraftedKey))
                    __result *= 1f + Plugin.DwegirDurabilityPercent.Value / 100f;
            }
        }

        // ------------------------------------------------------------------ upgrade luck
        [HarmonyPatch(typeof(Player), "GetItemUpgradeChance")]
        private static class UpgradeLuck
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Player __instance, ref float __result)
            {
                if (!Effects.Is(__instance, r => r.UpgradeLuck)) return;
                float before = __result;
                // A lower roll is better, so improving the odds means lowering it.
                __result = Mathf.Max(0f, __result - Plugin.DwegirUpgradeBonus.Value / 100f);
                Plugin.Log.LogInfo("Dwegir forge luck: upgrade roll " + before.ToString("0.00") + " -> " + __result.ToString("0.00") + " (lower is better).");
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "UpdateInventory")]
        private static class PouchGui
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(InventoryGui __instance, Player player)
            {
                try
                {
                    if (!Dwegir.IsDwegir(player))
                    {
                        // Hiding instead of destroying lets the grid be shown again without
                        // rebuilding it.
                        if (pouchGrid != null) pouchGrid.gameObject.SetActive(false);
                        return;
                    }
                    Inventory inv = Dwegir.EnsurePouch(player);
                    // The grid is built once and reused until an error destroys it.
                    if (pouchGrid == null) pouchGrid = CreateGrid(__instance);
                    if (pouchGrid == null) return;
                    if (!pouchGrid.gameObject.activeSelf) pouchGrid.gameObject.SetActive(true);
                    // Passing the GUI's dragged item lets the pouch take part in drags like the
                    // main grid.
                    pouchGrid.UpdateInventory(inv, player, DragItem(__instance));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("Dwegir pouch grid: " + e.Message);
                    // Destroying the grid after any error makes the next update build a new one
                    // from scratch.
                    if (pouchGrid != null) UnityEngine.Object.Destroy(pouchGrid.gameObject);
                    pouchGrid = null;
                }
            }
        }

        /// <summary>
        /// Clones the player grid as a sibling and clears its cells so UpdateInventory fills them
        /// for the pouch. Clicks are routed to InventoryGui's private handlers through reflection,
        /// so moving items behaves as in the main grid. The clone is sized for two cells and placed
        /// under the player grid.
        /// </summary>
        private static InventoryGrid CreateGrid(InventoryGui gui)
        {
            InventoryGrid src = gui.m_playerGrid;
            if (src == null) return null;
            GameObject clone = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent, false);
            clone.name = "RotR_DwegirPouch";
            InventoryGrid grid = clone.GetComponent<InventoryGrid>();
            // Removes the slot elements copied from the player grid.
            if (grid.m_gridRoot != null)
                for (int i = grid.m_gridRoot.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(grid.m_gridRoot.GetChild(i).gameObject);

            // The handler method is looked up by reflection on every click.
            grid.m_onSelected = (g, item, pos, mod) =>
                AccessTools.Method(typeof(InventoryGui), "OnSelectedItem").Invoke(gui, new object[] { g, item, pos, mod });
            grid.m_onRightClick = (g, item, pos) =>
                AccessTools.Method(typeof(InventoryGui), "OnRightClickItem").Invoke(gui, new object[] { g, item, pos });

            RectTransform anchor = src.transform as RectTransform;
            RectTransform mine = clone.transform as RectTransform;
            // Falls back to 70 when the element spacing is not positive.
            float cellSize = grid.m_elementSpace > 0 ? grid.m_elementSpace : 70f;
            // Example: with 70 per cell the pouch is 152 wide and 82 high, which includes 12 of
            // padding.
            mine.sizeDelta = new Vector2(cellSize * 2 + 12f, cellSize + 12f);
            // Sits below the player grid, offset by that grid's height plus 10.
            mine.anchoredPosition = anchor.anchoredPosition + new Vector2(0f, -anchor.rect.height - 10f);
            Plugin.Log.LogInfo("Dwegir pouch grid created.");
            return grid;
        }

        /// <summary>
        /// Reads the InventoryGui item currently being dragged, so it can be passed to the pouch
        /// grid.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
    }
}
