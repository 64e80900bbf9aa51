// The host's part, and no more: loads Reef Client as BepInEx does into the stand-in game, then reads
// commands from standard input, one a line, runs the frames that pass and prints what the game shows.
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedPortals;
using BepInEx.Bootstrap;
using ReefClient;
using SeedBed;
using UnityEngine;
using Out = System.Console;

internal static class Program
{
    /// <summary>
    /// Maps a command-line word to a plug-in type; a word not listed here throws
    /// KeyNotFoundException at the indexer in Main, which nothing catches, so the program stops
    /// before Reef Client loads.
    /// </summary>
    private static readonly Dictionary<string, Type> Mods = new Dictionary<string, Type> { ["PlantEasily"] = typeof(PlantEasily.PlantEasilyPlugin), ["SeedBed"] = typeof(SeedBedPlugin) };

    private static void Main(string[] args)
    {
        // Mods named on the command line load first, in argument order, so they are already listed
        // in Chainloader.PluginInfos by the time Reef Client loads and can be found there by GUID.
        foreach (string mod in args) Chainloader.Load(Mods[mod]);
        Chainloader.Load(typeof(ReefClientPlugin));
        GameSession.Start();
        // One frame runs after the session starts and before the first command is read.
        Time.Frame(GameSession.FrameSeconds);
        string line;
        // Reading stops at end of input or at a line that is "quit" once trimmed; either way the
        // plug-in's object is destroyed afterwards.
        while ((line = Out.In.ReadLine()) != null && line.Trim() != "quit")
        {
            // Splitting drops empty entries, so a run of spaces separates words just as one space
            // does; a blank line yields no words and is skipped without being echoed.
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            Out.WriteLine("> " + line.Trim());
            // rest is everything after the command word with outer spaces removed: for "chat hi
            // there" it is "hi  there", inner spacing kept.
            try { Run(w, line.Trim().Substring(w[0].Length).Trim()); }
            catch (Exception e)
            {
                // Missing words (index out of range), unparsable numbers and the ArgumentException
                // from Named, Item or Key all land here; Run then never reaches its closing frame,
                // and the loop goes on with the next line.
                Out.WriteLine($"wrong argument for '{w[0]}': {e.Message}");
            }
            // Messages and server calls gathered during the command are printed after every line,
            // failed or not, and then cleared so each appears once.
            foreach (string shown in MessageHud.instance.m_shown) Out.WriteLine("message " + shown);
            MessageHud.instance.m_shown.Clear();
            foreach (var sent in ZRoutedRpc.instance.m_sentToServer) Out.WriteLine($"to server: {sent.Key}({string.Join(", ", sent.Value)})");
            ZRoutedRpc.instance.m_sentToServer.Clear();
        }
        // The plug-in is found again by its GUID, the key Chainloader.Load stored it under.
        UnityEngine.Object.Destroy(Chainloader.PluginInfos[ReefClientPlugin.GUID].Instance.gameObject);
    }

    /// <summary>
    /// An entry that exists but compares equal to null counts as missing, so an object removed from
    /// the scene gives the same error as an unknown name.
    /// </summary>
    private static GameObject Named(string name) =>
        GameSession.Objects.TryGetValue(name, out GameObject go) && go != null ? go : throw new ArgumentException($"no object named '{name}'");

    private static ItemDrop.ItemData Item(string name) =>
        ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>().m_itemData ?? throw new ArgumentException($"no item '{name}'");

    /// <summary>
    /// Rows print one-based: an item at grid row 0 shows as "row 1". An empty inventory yields an
    /// empty string.
    /// </summary>
    private static string Contents(Inventory inv) =>
        string.Join(", ", inv.GetAllItems().Select(i => $"{i.m_shared.m_name} x{i.m_stack} (row {i.m_gridPos.y + 1}{(i.m_equipped ? ", equipped" : "")})"));

    /// <summary>
    /// Every command that reaches the end of the switch runs one more frame so its effects settle
    /// before the main loop prints; wait and unknown commands return first and run no frame here.
    /// </summary>
    private static void Run(string[] w, string rest)
    {
        Player me = GameSession.Local;
        switch (w[0])
        {
            case "server":
                // The second word names the RPC and the remaining words are its arguments as
                // strings; a false result means nothing had registered that name.
                if (!ZRoutedRpc.instance.FromServer(w[1], w.Skip(2).ToArray())) Out.WriteLine($"no receiver for {w[1]}");
                break;
            case "wait": GameSession.Wait(float.Parse(w[1])); return;
            case "hud":
                // shown or hidden reflects the parent object's own active flag, not that of the
                // text.
                foreach (string part in new[] { "ReefFavors/Count", "ReefClock/Text" })
                {
                    Transform t = Minimap.instance.m_smallRoot.transform.Find(part);
                    Out.WriteLine(t == null ? $"{part}: not built" : $"{part}: '{t.GetComponent<TMPro.TMP_Text>().text}' ({(t.parent.gameObject.activeSelf ? "shown" : "hidden")})");
                }
                break;
            case "sky":
                EnvMan em = EnvMan.instance;
                Out.WriteLine($"environment: '{em.m_debugEnv}', wind: " + (em.m_debugWind ? $"angle {em.m_debugWindAngle} intensity {em.m_debugWindIntensity}" : "natural"));
                break;
            case "chat": Chat.instance.SendText(Talker.Type.Normal, rest); break;
            case "ping": Chat.instance.SendText(Talker.Type.Ping, ""); break;
            case "give":
                // The optional fourth word is a one-based row turned zero-based: "give Wood 5 2"
                // asks for row index 1, and without it row 0 is used. A false result from AddItem
                // is printed, not thrown.
                if (!me.GetInventory().AddItem(w[1], int.Parse(w[2]), w.Length > 3 ? int.Parse(w[3]) - 1 : 0)) Out.WriteLine("no room or no such item");
                break;
            // First throws when no item in the inventory has that shared name, which the main loop
            // reports; otherwise only the first match is flagged.
            case "equip": me.GetInventory().GetAllItems().First(i => i.m_shared.m_name == w[1]).m_equipped = true; break;
            case "inventory":
                InventoryGui.instance.m_visible = !InventoryGui.instance.m_visible;
                Out.WriteLine($"inventory {(InventoryGui.IsVisible() ? "open" : "closed")}: {Contents(me.GetInventory())}");
                break;
            case "spawn":
                if (GameSession.Spawn(w[1], w[2], float.Parse(w[3]), float.Parse(w[4])) == null) Out.WriteLine($"no prefab '{w[1]}'");
                break;
            case "put":
                GameObject target = Named(w[1]);
                // An object with a Germination component gets seeds planted; anything else is
                // treated as a container, and one without a Container throws, reported as a wrong
                // argument.
                if (target.GetComponent<Germination>() != null) target.GetComponent<Germination>().Plant(w[2], int.Parse(w[3]));
                else target.GetComponent<Container>().GetInventory().AddItem(w[2], int.Parse(w[3]));
                break;
            case "show": Show(w[1]); break;
            case "hold": Input.Hold(Key(w[1])); break;
            case "release": Input.Release(Key(w[1])); break;
            case "press": Input.Press(Key(w[1])); break;
            case "interact": me.Interact(Named(w[1]), false, false); break;
            case "look":
                me.m_hovering = Named(w[1]);
                // Only a Player on the hovered object supplies text; for any other object the ?.
                // yields null and the line ends after "hover: ".
                Out.WriteLine("hover: " + me.m_hovering.GetComponent<Player>()?.GetHoverText());
                break;
            case "hit":
                var hit = new HitData();
                if (w[2] == "axe") hit.m_damage.m_chop = float.Parse(w[3]);
                else if (w[2] == "pickaxe") hit.m_damage.m_pickaxe = float.Parse(w[3]);
                else throw new ArgumentException("axe or pickaxe");
                // Drops are counted as the change in ItemDrop objects in the scene across the
                // Damage call, so drops that appear later are not counted.
                int before = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Length;
                Named(w[1]).GetComponent<Destructible>().Damage(hit);
                Out.WriteLine($"{UnityEngine.Object.FindObjectsOfType<ItemDrop>().Length - before} item(s) dropped");
                Show(w[1]);
                break;
            case "eat": me.EatFood(Item(w[1]).Clone()); break;
            case "food":
                Out.WriteLine($"max health {me.GetMaxHealth():0.#}, stamina {me.GetMaxStamina():0.#}, eitr {me.GetMaxEitr():0.#}");
                break;
            case "damage": Named(w[1]).GetComponent<Character>().Damage(new HitData { m_damage = { m_damage = float.Parse(w[2]) } }); break;
            // The return of StartGuardianPower picks the word; a prefix that refuses the power
            // while the player is down makes this print refused.
            case "power": Out.WriteLine("guardian power " + (me.StartGuardianPower() ? "started" : "refused")); break;
            case "respawn": me.OnSpawned(false); break;
            case "addtofermenter": Named(w[1]).GetComponent<ZNetView>().InvokeRPC("RPC_AddItem", w[2]); break;
            case "portalconfig":
                var ap = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<AdvancedPortal>();
                ap.AllowEverything = w[1] == "everything";
                // "portalconfig Wood,Stone" gives AllowEverything false and AllowedItems [Wood,
                // Stone], while "everything" empties the list; only the prefab's component
                // changes.
                ap.AllowedItems = ap.AllowEverything ? new List<string>() : w[1].Split(',').ToList();
                break;
            case "message": me.Message(MessageHud.MessageType.Center, rest); break;
            default: Out.WriteLine($"unknown command '{w[0]}'"); return;
        }
        Time.Frame(GameSession.FrameSeconds);
    }

    /// <summary>
    /// Parsing ignores case, so "space" and "Space" name the same key; an unknown name throws
    /// ArgumentException.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    private static void Show(string name)
    {
        // A name in the session's objects wins; otherwise it is looked up as an item prefab, which
        // lets the shared data of an item type be shown.
        GameObject go = GameSession.Objects.TryGetValue(name, out go) ? go : ObjectDB.instance.GetItemPrefab(name);
        if (go == null) { Out.WriteLine($"{name}: gone"); return; }
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        var parts = new List<string>();
        // The format has positive, negative and zero sections, and % multiplies by 100: a modifier
        // of -0.05 prints "-5%", 0.1 prints "+10%" and 0 prints "0%".
        if (go.GetComponent<ItemDrop>() is ItemDrop item) parts.Add($"movement {item.m_itemData.m_shared.m_movementModifier:+0.##%;-0.##%;0%}, upgrade levels {item.m_itemData.m_shared.m_maxQuality}");
        if (go.GetComponent<Container>() is Container c) parts.Add("contents: " + Contents(c.GetInventory()));
        if (go.GetComponent<Fireplace>() is Fireplace f) parts.Add($"fuel {zdo.GetFloat(ZDOVars.s_fuel):0.##} of {f.m_maxFuel}");
        // When the ZDO holds no health yet, the component's configured m_health is shown.
        if (go.GetComponent<Destructible>() is Destructible d) parts.Add($"health {zdo.GetFloat(ZDOVars.s_health, d.m_health):0.#}");
        if (go.GetComponent<AdvancedPortal>() is AdvancedPortal p) parts.Add("allows " + (p.AllowEverything ? "everything" : string.Join(",", p.AllowedItems)));
        if (go.GetComponent<Germination>() is Germination g) parts.Add($"grown seeds {g.GrownSeeds()}");
        if (go.GetComponent<Pickable>() != null) parts.Add(zdo.GetBool(ZDOVars.s_picked) ? "picked" : "ripe");
        if (go.GetComponent<Beehive>() is Beehive b) parts.Add($"honey {b.GetHoneyLevel()}");
        if (go.GetComponent<Fermenter>() != null) parts.Add($"fermenting '{zdo.GetString(ZDOVars.s_content)}'");
        // The downed flag is read from the player's ZDO under the hash of "reef_downed"; each
        // adrenaline curve prints as time→value pairs.
        if (go.GetComponent<Player>() is Player pl)
            parts.Add($"health {pl.GetHealth():0.#} of {pl.GetMaxHealth():0.#}{(pl.m_dead ? ", dead" : "")}{(zdo.GetBool("reef_downed".GetStableHashCode()) ? ", down" : "")}; "
                + $"adrenaline drain {string.Join(" ", pl.m_adrenalineDegen.keys.Select(k => $"{k.time}→{k.value}"))}, pause {string.Join(" ", pl.m_adrenalineDegenDelay.keys.Select(k => $"{k.time}→{k.value}"))}");
        Out.WriteLine($"{name}: {string.Join("; ", parts)}");
    }
}
