// The Dwegir jobs: the pouch (its grid, weight, saving and emptying), crafted durability and upgrade luck.
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace OriginalRaces.Tests
{
    public class DwegirTests
    {
        /// <summary>
        /// A bronze helmet weighing 10 with durability on; AddItem and the recipe take its drop
        /// prefab.
        /// </summary>
        static GameObject Helmet()
        {
            ItemDrop.ItemData h = Host.Item("HelmetBronze", "$item_helmet_bronze", ItemDrop.ItemData.ItemType.Helmet);
            h.m_shared.m_weight = 10f;
            h.m_shared.m_useDurability = true;
            return h.m_dropPrefab;
        }

        [Fact]
        public void PouchGridSitsUnderThePlayerGridTakesItemsByClicksAndWeighsHalf()
        {
            Player p = Play.Arrive("dwegir");
            p.GetInventory().AddItem(Helmet(), 1);
            InventoryGui gui = InventoryGui.instance;
            gui.Show();
            Engine.Frame();
            // The pouch is a separate InventoryGrid under the same parent as the player grid. It
            // has 2 slots against the player's 32, and it sits lower than the player grid's full
            // height, so the two do not overlap.
            InventoryGrid pouch = gui.m_playerGrid.transform.parent.Find("RotR_DwegirPouch").GetComponent<InventoryGrid>();
            Assert.True(pouch.gameObject.activeSelf);
            Assert.Equal(2, pouch.m_gridRoot.childCount);
            Assert.Equal(32, gui.m_playerGrid.m_gridRoot.childCount);
            Assert.True(((RectTransform)pouch.transform).anchoredPosition.y < -((RectTransform)gui.m_playerGrid.transform).rect.height);

            // A left click on a player slot picks the helmet up, and one on pouch slot (1,0) puts
            // it down. The inventory is then empty, yet it weighs 5: an item in the pouch counts
            // for half its weight, 10 × 0.5.
            gui.m_playerGrid.OnLeftClick(new Vector2i(0, 0));
            pouch.OnLeftClick(new Vector2i(1, 0));
            ItemDrop.ItemData helmet = Dwegir.Pouch.GetItemAt(1, 0);
            Assert.NotNull(helmet);
            Assert.Equal(0, p.GetInventory().NrOfItems());
            Assert.Equal(5f, p.GetInventory().GetTotalWeight(), 3);
            // An item in the pouch can be equipped with a right click without moving it out.
            pouch.OnRightClick(new Vector2i(1, 0));
            Assert.True(helmet.m_equipped);
            // Moving the helmet back into the inventory restores its full weight of 10.
            pouch.OnLeftClick(new Vector2i(1, 0));
            gui.m_playerGrid.OnLeftClick(new Vector2i(3, 2));
            Assert.Same(helmet, p.GetInventory().GetItemAt(3, 2));
            Assert.Equal(0, Dwegir.Pouch.NrOfItems());
            Assert.Equal(10f, p.GetInventory().GetTotalWeight(), 3);

            // Once the player is no longer Dwegir, the pouch grid is hidden.
            Effects.SetRace(p, Races.Get("berserkir"));
            Engine.Frame();
            Assert.False(pouch.gameObject.activeSelf);
        }

        [Fact]
        public void PouchIsKeptInTheSavedCharacterAndUnreadableDataLeavesItEmpty()
        {
            Play.Start();
            Host.World();
            PlayerProfile profile = new PlayerProfile("Tester", 7);
            Player p = Host.Spawn(profile, Vector3.zero);
            Effects.SetRace(p, Races.Get("dwegir"));
            // The pouch is set up some time after the race is set, so each step runs 1.1 s before
            // using Dwegir.Pouch.
            Engine.Run(1.1f);
            Inventory old = Dwegir.Pouch;
            old.AddItem(Helmet(), 1);
            // The pouch is saved with the character, so spawning from the same profile builds a
            // new Inventory that holds the same helmet.
            profile.SavePlayerData(p);
            Object.Destroy(p.gameObject);
            Engine.Frame();

            Host.Spawn(profile, Vector3.zero);
            Engine.Run(1.1f);
            Assert.NotSame(old, Dwegir.Pouch);
            Assert.Equal("$item_helmet_bronze", Dwegir.Pouch.GetAllItems().Single().m_shared.m_name);

            Player other = Host.Spawn(new PlayerProfile("Other", 8), Vector3.zero);
            // Data under RotR.Pouch that cannot be read is logged and leaves an empty pouch.
            other.m_customData["RotR.Pouch"] = "not a saved pouch";
            Effects.SetRace(other, Races.Get("dwegir"));
            Engine.Run(1.1f);
            Assert.True(Play.Logged("Could not read the Dwegir pouch"));
            Assert.Equal(0, Dwegir.Pouch.NrOfItems());
        }

        [Fact]
        public void PouchEmptiesIntoTheInventoryAtDeathAndAtTheFeetOnARaceChangeWithAFullInventory()
        {
            Player p = Play.Arrive("dwegir");
            GameObject helmet = Helmet();
            Dwegir.Pouch.AddItem(helmet, 1);
            // At death the pouch empties into the inventory, not onto the ground.
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 1000f } });
            Assert.True(p.IsDead());
            Assert.Equal(0, Dwegir.Pouch.NrOfItems());
            Assert.Equal(1, p.GetInventory().CountItems("$item_helmet_bronze"));
            Assert.True(Play.Logged("Dwegir pouch emptied (death)."));

            // Thirty-one more helmets on top of the one from the pouch fill all 32 inventory
            // slots.
            for (int i = 1; i < 32; i++) p.GetInventory().AddItem(helmet, 1);
            ItemDrop.ItemData kept = Host.Item("Ruby", "$item_ruby", ItemDrop.ItemData.ItemType.Material);
            Dwegir.Pouch.AddItem(kept.m_dropPrefab, 1);
            Effects.SetRace(p, Races.Get("berserkir"));
            Engine.Run(1.1f);
            Assert.Equal(0, Dwegir.Pouch.NrOfItems());
            // With no room left, the ruby is dropped at the player's feet. The ruby's own prefab
            // is also an ItemDrop, so the search leaves it out.
            ItemDrop dropped = Resources.FindObjectsOfTypeAll<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "$item_ruby" && d.gameObject != kept.m_dropPrefab);
            Assert.True(Vector3.Distance(p.transform.position, dropped.transform.position) < 2f);
            Assert.True(Play.Logged("Dwegir pouch emptied (not Dwegir)."));
        }

        [Fact]
        public void DwegirCraftsAndUpgradesWithMoreDurabilityFullyRepairedOthersDoNot()
        {
            Player p = Play.Arrive("dwegir");
            GameObject helmet = Helmet();
            InventoryGui gui = InventoryGui.instance;
            gui.m_craftRecipe = ScriptableObject.CreateInstance<Recipe>();
            gui.m_craftRecipe.m_item = helmet.GetComponent<ItemDrop>();
            gui.DoCrafting(p);
            ItemDrop.ItemData made = p.GetInventory().GetAllItems().Single();
            // A helmet crafted by a Dwegir gets 15% more durability, 100 to 115, and comes out
            // fully repaired.
            Assert.Equal(115f, made.GetMaxDurability(), 3);
            Assert.Equal(115f, made.m_durability, 3);

            p.GetInventory().AddItem(helmet, 1);
            ItemDrop.ItemData found = p.GetInventory().GetAllItems().Last();
            found.m_durability = 20f;
            // Upgrading to quality 2 gives 1.15 × 150 = 172.5 and repairs the helmet from 20 to
            // full.
            gui.m_craftUpgradeItem = found;
            gui.DoCrafting(p);
            Assert.Equal(2, found.m_quality);
            Assert.Equal(172.5f, found.GetMaxDurability(), 3);
            Assert.Equal(172.5f, found.m_durability, 3);

            gui.m_craftUpgradeItem = null;
            // With durability off, nothing is written into the item's custom data.
            helmet.GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurability = false;
            gui.DoCrafting(p);
            Assert.Empty(p.GetInventory().GetAllItems().Last().m_customData);

            helmet.GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurability = true;
            // Other races craft at the base 100.
            Effects.SetRace(p, Races.Get("berserkir"));
            gui.DoCrafting(p);
            Assert.Equal(100f, p.GetInventory().GetAllItems().Last().GetMaxDurability(), 3);
        }

        [Fact]
        public void DwegirUpgradeRollIsLoweredByFifteenPointsButNotBelowZero()
        {
            Player p = Play.Arrive("dwegir");
            // The upgrade roll starts at 0.35, and a Dwegir lowers it by 0.15 to 0.20. A roll of
            // 0.1 would go negative and is held at 0, and other races keep the roll unchanged.
            Assert.Equal(0.20f, p.GetItemUpgradeChance(null), 3);
            Assert.True(Play.Logged("Dwegir forge luck: upgrade roll 0.35 -> 0.20"));
            p.m_upgradeRoll = 0.1f;
            Assert.Equal(0f, p.GetItemUpgradeChance(null));
            Effects.SetRace(p, Races.Get("berserkir"));
            Assert.Equal(0.1f, p.GetItemUpgradeChance(null), 3);
        }
    }
}
