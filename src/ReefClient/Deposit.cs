using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ReefClient
{
    /// <summary>
    /// Quick deposit: with the inventory open, press the key and the stacks from `First row`
    /// down move into nearby chests.
    ///
    /// Sources: items in rows `FirstRow` and below (1 = the hotbar). Equipped items and stacks
    /// held in an EAQS quick slot are never touched.
    ///
    /// Targets: chests within `Range` (listed when the inventory opens) that already hold at
    /// least one of the item, nearest first; the overflow of a full chest goes on to the next
    /// one. `AnyChest`: what is left then goes to the nearest chest with room.
    ///
    /// Skipped: chests in use, chests that check wards when the player has no ward access,
    /// chests whose own access check refuses the player, and chests the player cannot own.
    /// </summary>
    internal static class Deposit
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<float> Range;
        internal static ConfigEntry<bool> AnyChest;
        internal static ConfigEntry<int> FirstRow;

        /// <summary>
        /// Filled only by Scan when the inventory opens. Run drops destroyed entries but never
        /// rescans, so a chest built or reached after opening is missed until the inventory is
        /// reopened.
        /// </summary>
        private static readonly List<Container> cache = new List<Container>();
        /// <summary>
        /// Holds the previous frame's open state, so Scan runs only on the closed-to-open change.
        /// </summary>
        private static bool wasOpen;

        private static readonly MethodInfo checkAccess = AccessTools.Method(typeof(Container), "CheckAccess", new Type[] { typeof(long) });
        private static readonly AccessTools.FieldRef<Container, bool> checkGuardStone = AccessTools.FieldRefAccess<Container, bool>("m_checkGuardStone");
        private static int keptInSlots;

        // EquipmentAndQuickSlots' Slots.IsItemInSlot, looked up by name once so the mod is
        // not a compile-time dependency.
        private static MethodInfo eaqsIsItemInSlot;
        /// <summary>
        /// Set on the first lookup even when it fails, so EAQS is looked for once per game run.
        /// </summary>
        private static bool eaqsLooked;

        private static bool PrivacyAllows(Container c, long pid)
        {
            // Container.CheckAccess is not public: called through reflection, and skipped
            // when it cannot be found.
            if (checkAccess == null)
            {
                return true;
            }
            // An exception thrown inside CheckAccess reaches Run's catch and ends the whole
            // deposit for that press.
            return (bool)checkAccess.Invoke(c, new object[] { pid });
        }

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Deposit", "Enabled", true,
                "Quick deposit: with the inventory open, press the key to move the rows from 'First row' down into nearby chests (only chests already holding the item, unless 'Any chest').");
            Key = cfg.Bind("Deposit", "Key", new KeyboardShortcut(KeyCode.R),
                "Key pressed while the inventory is open.");
            Range = cfg.Bind("Deposit", "Range", 20f, new ConfigDescription("Radius in metres around you (chests are listed when the inventory opens).", new AcceptableValueRange<float>(5f, 60f)));
            AnyChest = cfg.Bind("Deposit", "Any chest", false,
                "true = what no chest already holds goes to the nearest chest with a free slot. The Reef: false — only matching chests receive, the rest stays with you.");
            // Eligible compares this with the zero-based m_gridPos.y, so the default 3 keeps rows
            // y 0 and 1 and moves y 2 and 3.
            FirstRow = cfg.Bind("Deposit", "First row", 3, new ConfigDescription(
                "Rows from this one down are deposited (1 = hotbar, 4 = last row of the vanilla grid); rows above stay with you. The Reef: 3 = rows 3 and 4 go, hotbar and row 2 stay.",
                new AcceptableValueRange<int>(1, 4)));
        }

        internal static void Tick()
        {
            // Enabled is null until Bind has run.
            if (Enabled == null || !Enabled.Value)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || InventoryGui.instance == null)
            {
                // Reset so the next opening with a player present scans again.
                wasOpen = false;
                return;
            }
            bool open = InventoryGui.IsVisible();
            if (open && !wasOpen)
            {
                try { Scan(player); } catch (Exception e) { ReefClientPlugin.Log.LogWarning("deposit scan: " + e.GetType().Name + ": " + e.Message); }
            }
            wasOpen = open;
            if (!open)
            {
                return;
            }
            // While chat or the console has focus, the key is being typed as text and must not
            // deposit.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return;
            }
            if (Console.IsVisible())
            {
                return;
            }
            // IsDown is true only on the frame of the press, so one press gives one run.
            if (!Key.Value.IsDown())
            {
                return;
            }
            try { Run(player); } catch (Exception e) { ReefClientPlugin.Log.LogWarning("deposit: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>Lists the chests within Range the moment the inventory opens; whether a
        /// chest may be used is decided at the press.</summary>
        private static void Scan(Player player)
        {
            cache.Clear();
            Collider[] around = Physics.OverlapSphere(player.transform.position, Range.Value);
            foreach (Collider co in around)
            {
                Container c = co.GetComponentInParent<Container>();
                // One chest can own several colliders in the sphere; the Contains check keeps it
                // listed once.
                if (c == null || cache.Contains(c))
                {
                    continue;
                }
                if (c.GetComponentInParent<Character>() != null)
                {
                    continue;                                // carried by a character, not a chest
                }
                ZNetView znv = c.GetComponent<ZNetView>();
                if (znv == null || !znv.IsValid())
                {
                    continue;
                }
                cache.Add(c);
            }
        }

        /// <summary>An item the deposit may move: not equipped, in `FirstRow` or below, and not
        /// a quick-slot stack (marked with `eaqs_slot`, or reported by EAQS itself).</summary>
        private static bool Eligible(ItemDrop.ItemData it, Player player)
        {
            if (it == null || it.m_equipped || player.IsItemEquiped(it))
            {
                return false;
            }
            // Example: FirstRow 3 gives a limit of 2, so the hotbar (y 0) and row y 1 stay.
            if (it.m_gridPos.y < FirstRow.Value - 1)
            {
                return false;
            }
            // The marker is checked before the reflected EAQS call, which costs more.
            if (it.m_customData != null && it.m_customData.ContainsKey("eaqs_slot"))
            {
                return false;                                // marked as a quick-slot stack
            }
            if (InEaqsSlot(it))
            {
                keptInSlots++;
                return false;                                // held in an EAQS quick slot
            }
            return true;
        }

        /// <summary>True when EAQS reports the stack in one of its quick slots; false when
        /// EAQS is not installed or the call fails.</summary>
        private static bool InEaqsSlot(ItemDrop.ItemData it)
        {
            if (!eaqsLooked)
            {
                eaqsLooked = true;
                try
                {
                    Type t = Type.GetType("EquipmentAndQuickSlots.Slots, EquipmentAndQuickSlots");
                    eaqsIsItemInSlot = t == null ? null : t.GetMethod("IsItemInSlot", new Type[] { typeof(ItemDrop.ItemData) });
                    ReefClientPlugin.Log.LogInfo("deposit: EAQS " + (eaqsIsItemInSlot == null ? "not found (no slot filter)" : "Slots.IsItemInSlot bound"));
                }
                catch (Exception e) { ReefClientPlugin.Log.LogWarning("deposit: EAQS lookup failed: " + e.Message); }
            }
            if (eaqsIsItemInSlot == null)
            {
                return false;
            }
            try { return (bool)eaqsIsItemInSlot.Invoke(null, new object[] { it }); }
            catch { return false; }
        }

        /// <summary>Claim the chest and refuse anything that is busy or off limits.</summary>
        private static Inventory Usable(Container c, long pid, ref int skipped)
        {
            ZNetView znv = c.GetComponent<ZNetView>();
            ZDO zdo = znv.GetZDO();
            // The ZDO flag shows a chest window open on another client, which the local IsInUse
            // flag does not.
            if (c.IsInUse() || (zdo != null && zdo.GetInt(ZDOVars.s_inUse, 0) == 1))
            {
                skipped++;                                   // chest window open on someone's screen
                return null;
            }
            if (checkGuardStone(c) && !PrivateArea.CheckAccess(c.transform.position, 0, false, false))
            {
                skipped++;                                   // inside a ward the player has no access to
                return null;
            }
            if (!PrivacyAllows(c, pid))
            {
                skipped++;                                   // the chest's own access check says no
                return null;
            }
            Inventory inv = c.GetInventory();
            if (inv == null)
            {
                // A chest without an inventory is passed over without counting as skipped.
                return null;
            }
            if (!znv.IsOwner())
            {
                znv.ClaimOwnership();
            }
            // Checked again after the claim: a chest this client does not own is left unchanged.
            if (!znv.IsOwner())
            {
                skipped++;
                ReefClientPlugin.Log.LogInfo("deposit: could not own " + c.name + " — skipped");
                return null;
            }
            return inv;
        }

        /// <summary>Move what fits into the chest; returns how many items made it.</summary>
        private static int Move(Inventory inv, Inventory target, ItemDrop.ItemData it)
        {
            // Read before AddItem, because a failed add can leave m_stack smaller than it started.
            int have = it.m_stack;
            // Room left on stacks of the same name and world level already in the chest.
            int space = target.FindFreeStackSpace(it.m_shared.m_name, it.m_worldLevel);
            // The whole stack goes through AddItem when it fits on existing stacks or a free slot
            // is open. Otherwise only the free stack room is filled.
            if (space >= have || target.HaveEmptySlot())
            {
                if (target.AddItem(it))
                {
                    inv.RemoveItem(it);
                    return have;
                }
                // the add failed — count the part of the stack that did go in, the rest goes
                // on to the next chest like an overflow
                if (it.m_stack < have)
                {
                    return have - it.m_stack;
                }
                return 0;
            }
            if (space <= 0)
            {
                return 0;
            }
            // Example: stack 50, space 20 and no free slot. A 20-item clone goes into the chest
            // and RemoveItem takes 20, so 30 stay with the player.
            ItemDrop.ItemData part = it.Clone();
            part.m_stack = space;
            if (target.AddItem(part))
            {
                inv.RemoveItem(it, space);
                return space;
            }
            return 0;
        }

        private static void Run(Player player)
        {
            cache.RemoveAll(c => c == null || c.GetComponent<ZNetView>() == null || !c.GetComponent<ZNetView>().IsValid());
            Inventory mine = player.GetInventory();
            long pid = player.GetPlayerID();
            int moved = 0;
            int skipped = 0;
            keptInSlots = 0;
            HashSet<Container> touched = new HashSet<Container>();

            Vector3 pos = player.transform.position;
            // Sorted on a copy by the distance from where the player stands now, not where they
            // stood at the scan.
            List<Container> order = new List<Container>(cache);
            order.Sort(delegate(Container a, Container b)
            {
                return Vector3.Distance(a.transform.position, pos).CompareTo(Vector3.Distance(b.transform.position, pos));
            });

            // pass 1: matching chests, wherever they are in the list — an item goes where it
            // already is
            foreach (Container c in order)
            {
                // This first loop only checks whether the chest holds any eligible item, so Usable
                // and its ownership claim run only for chests that will receive something.
                bool matches = false;
                foreach (ItemDrop.ItemData it in mine.GetAllItems())
                {
                    if (!Eligible(it, player))
                    {
                        continue;
                    }
                    if (c.GetInventory() != null && c.GetInventory().ContainsItemByName(it.m_shared.m_name))
                    {
                        matches = true;
                        break;
                    }
                }
                if (!matches)
                {
                    continue;
                }
                Inventory inv = Usable(c, pid, ref skipped);
                if (inv == null)
                {
                    continue;
                }
                // The inner loop walks a copy of the item list, because Move removes stacks from
                // the player's inventory while it runs.
                int took = 0;
                // fill this chest with every matching item, on the FIRST chest holding it —
                // later chests only for the overflow of a full one
                foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(mine.GetAllItems()))
                {
                    if (!Eligible(it, player))
                    {
                        continue;
                    }
                    // Chests come nearest first and a fully moved stack leaves the player's
                    // inventory. A farther chest that holds the item therefore only gets what
                    // nearer ones could not take.
                    if (!inv.ContainsItemByName(it.m_shared.m_name))
                    {
                        continue;
                    }
                    took += Move(mine, inv, it);
                }
                if (took > 0)
                {
                    touched.Add(c);
                    moved += took;
                }
            }

            // Declared outside the AnyChest branch, so the log reports 0 stacks left when that
            // pass is off.
            List<ItemDrop.ItemData> left = new List<ItemDrop.ItemData>();
            if (AnyChest.Value)
            {
                // pass 2: what is left over goes to free space of the nearest chest
                foreach (ItemDrop.ItemData it in mine.GetAllItems())
                {
                    if (Eligible(it, player))
                    {
                        left.Add(it);
                    }
                }
                foreach (Container c in order)
                {
                    if (left.Count == 0)
                    {
                        break;
                    }
                    // Chests already used in pass 1 are checked again here. A chest refused in
                    // both passes is counted twice in skipped.
                    Inventory inv = Usable(c, pid, ref skipped);
                    if (inv == null)
                    {
                        continue;
                    }
                    int took = 0;
                    foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(left))
                    {
                        // Neither a free slot nor stack room: Move would add nothing, so the stack
                        // is kept for a farther chest.
                        if (!inv.HaveEmptySlot() && inv.FindFreeStackSpace(it.m_shared.m_name, it.m_worldLevel) <= 0)
                        {
                            continue;
                        }
                        int n = Move(mine, inv, it);
                        took += n;
                        // A partly moved stack stays in left so the next chest can take the rest.
                        if (n > 0 && !mine.ContainsItem(it))
                        {
                            left.Remove(it);
                        }
                    }
                    if (took > 0)
                    {
                        touched.Add(c);
                        moved += took;
                    }
                }
            }

            int chests = touched.Count;
            if (moved > 0)
            {
                player.Message(MessageHud.MessageType.Center, moved + " items deposited into " + chests + (chests == 1 ? " chest" : " chests"));
            }
            else
            {
                // cache.Count is taken after the prune in Run, so chests destroyed since the scan
                // do not count as in range.
                player.Message(MessageHud.MessageType.Center, cache.Count == 0 ? "No chest in range" : "Nothing to deposit");
            }
            ReefClientPlugin.Log.LogInfo("deposit: " + moved + " items → " + chests
                + " chest(s), " + skipped + " skipped, " + cache.Count + " in range, "
                + left.Count + " stack(s) left, " + keptInSlots + " kept in slots (grid " + mine.GetWidth() + "x" + mine.GetHeight() + ")");
        }
    }
}
