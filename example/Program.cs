/*
 * The example does the game's part: it starts the stand-in, loads the mod from the Mods folder
 * through InitMod, then reads one command a line and prints what a player would see and hear.
 * Type "help" for the commands.
 */
using System;
using System.Linq;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Printed unchanged by "help". The radial line covers four steps: radial, select, click and
    /// release are each their own command in Run, typed one after another.
    /// </summary>
    private const string Help = @"give <item> <count>            ammo556M193, ammo762mmBulletBall/HP/AP, toolStoneAxe
claim mine|other <x> <y> <z>   a land claim of yours or another player's
place <x> <y> <z> [unpowered|selfpowered]   place a turret
block <x> <y> <z> <name>       woodBlock or concreteBlock
target <x> <y> <z>             a zombie standing there
remoteuser <x> <y> <z>         another player who is using the turret
menu <x> <y> <z>               the activation menu (a child cell answers too)
activate <x> <y> <z>           plain activation
do <command> <x> <y> <z>       useminigun, loadammo, loadammo556, loadammo762, unloadammo, take, options
trapwindow <x> <y> <z>         open the turret's trap window
radial <x> <y> <z>             hold Activate on the block; select <n>; click left|right; release
look <dx> <dy>                 mouse look for one frame
fire <seconds>                 hold the trigger
wait <seconds>                 let time pass
hud                            what the HUD draws
view first|third               camera mode
status <x> <y> <z>             turret, lock and player state
inv                            the player's ammo
remove <x> <y> <z>             remove the block
kill                           kill the player
rejoin                         leave and join again
close                          close the camera window
quit";

    /// <summary>
    /// Mods are loaded from the folder GameHost locates before the game starts. NewGame returns the
    /// local player, and that one object is passed to every command. Each Print call writes out
    /// whatever the host reported since the last call, so the output of loading and of startup each
    /// appear before the prompt.
    /// </summary>
    private static void Main()
    {
        GameHost.LoadMods(GameHost.LocateModsFolder());
        Print();
        EntityPlayerLocal player = GameHost.NewGame();
        Console.WriteLine("Type 'help' for commands.");
        Print();
        string line;
        // The loop ends at end of input or on a line that is just "quit" once trimmed. "quit"
        // therefore never reaches Run.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Empty entries are dropped, so runs of spaces count as one separator. For example,
            // "give  ammo556M193   10" gives the three words give, ammo556M193 and 10.
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without being echoed. This lets a
            // script piped to standard input carry its own remarks.
            if (a.Length == 0 || a[0].StartsWith("#"))
            {
                continue;
            }
            Console.WriteLine("> " + line.Trim());
            // Only three exception types are caught. A missing argument ends as
            // IndexOutOfRangeException and a word that is not a number as FormatException. A name
            // or cell that finds nothing ends as NullReferenceException, for example "remoteuser"
            // on a cell with no tile entity. Any other exception leaves Main and ends the program.
            try
            {
                Run(a, player);
            }
            catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException || ex is NullReferenceException)
            {
                Console.WriteLine("  ? " + ex.Message + " (type 'help')");
            }
            // Printing after every command, failed ones included, keeps each command's reports
            // directly under its echoed line.
            Print();
        }
    }

    /// <summary>
    /// Reads three integers starting at word i. For "claim mine 4 5 6", Pos(a, 2) gives (4, 5, 6).
    /// </summary>
    private static Vector3i Pos(string[] a, int i) => new Vector3i(int.Parse(a[i]), int.Parse(a[i + 1]), int.Parse(a[i + 2]));

    private static void Run(string[] a, EntityPlayerLocal player)
    {
        World world = GameManager.Instance.World;
        PlayerActionsLocal input = player.PlayerUI.playerInput;
        switch (a[0])
        {
            case "help":
                Console.WriteLine(Help);
                break;
            case "give":
                // The printout counts as given whatever is no longer left in stack.count after
                // AddItem. For example, asking for 10 when 3 are left over prints "given 7".
                ItemStack stack = new ItemStack(ItemClass.GetItemClass(a[1], false).ToItemValue(), int.Parse(a[2]));
                player.PlayerUI.xui.PlayerInventory.AddItem(stack);
                Console.WriteLine($"  given {int.Parse(a[2]) - stack.count} {a[1]}");
                break;
            case "claim":
                // "mine" makes the local player's data the owner. Any other word gives a fresh
                // PersistentPlayerData, which stands for some other player.
                world.LandClaims.Add(new LandClaim { Position = Pos(a, 2), Owner = a[1] == "mine" ? GameManager.Instance.LocalPlayerData : new PersistentPlayerData() });
                break;
            case "place":
                // With no fifth word the option is "", which places the manual turret powered.
                // "unpowered" places the manual turret with false. "selfpowered" picks the
                // self-powered block and passes true. Any other word acts like no option.
                string option = a.Length > 4 ? a[4] : "";
                GameHost.PlaceBlock(option == "selfpowered" ? "minigunTurretManualSelfPowered" : "minigunTurretManual", Pos(a, 1), option != "unpowered");
                break;
            case "block":
                world.SetBlock(Pos(a, 1), new BlockValue { type = Block.GetBlockByName(a[4]).blockID });
                break;
            case "target":
                // Adding 0.5 on x and z stands the zombie in the centre of the cell rather than on
                // its corner.
                GameHost.Spawn<EntityAlive>("zombie", Pos(a, 1).ToVector3() + new Vector3(0.5f, 0f, 0.5f));
                break;
            case "remoteuser":
                // The other player stands 2 units along x from the cell. Its id is then written
                // into the TargetType of the tile entity at that cell, which "status" prints as
                // the turret's user.
                EntityPlayer other = GameHost.Spawn<EntityPlayer>("otherPlayer", Pos(a, 1).ToVector3() + new Vector3(2f, 0f, 0f));
                ((TileEntityPoweredRangedTrap)world.GetTileEntity(Pos(a, 1))).TargetType = other.entityId;
                break;
            case "menu":
                BlockValue bv = world.GetBlock(Pos(a, 1));
                // Each command's text is looked up under the "blockcommand_" prefix. Disabled
                // commands are still listed, with a marker.
                foreach (BlockActivationCommand c in bv.Block.GetBlockActivationCommands(world, bv, Pos(a, 1), player))
                {
                    Console.WriteLine($"  {Localization.Get("blockcommand_" + c.text)}{(c.enabled ? "" : " (disabled)")}");
                }
                break;
            case "activate":
                // One Step follows the activation so that anything handled on the next frame is
                // reported before Print runs.
                world.GetBlock(Pos(a, 1)).Block.OnBlockActivated(world, Pos(a, 1), world.GetBlock(Pos(a, 1)), player);
                GameHost.Step();
                break;
            case "do":
                // The command name is word 1, so the position starts at word 2, unlike "activate".
                world.GetBlock(Pos(a, 2)).Block.OnBlockActivated(a[1], world, Pos(a, 2), world.GetBlock(Pos(a, 2)), player);
                GameHost.Step();
                break;
            case "trapwindow":
                GameHost.OpenTrapWindow(Pos(a, 1));
                GameHost.Step();
                break;
            case "radial":
                GameHost.OpenRadial(Pos(a, 1));
                break;
            case "select":
                // The index is stored as typed, with no check. The lookup on the next line is what
                // turns a bad index into an error.
                GameHost.Radial.selectedIndex = int.Parse(a[1]);
                Console.WriteLine("  selected: " + GameHost.Radial.menuItem[GameHost.Radial.selectedIndex].Text);
                break;
            case "click":
                // Any word other than "right" counts as the left button (0). The button stays in
                // ButtonsDown for the one Step that follows.
                Input.ButtonsDown.Add(a[1] == "right" ? 1 : 0);
                GameHost.Step();
                break;
            case "release":
                // This only clears Activate and runs no frame, so the release is first seen by the
                // next command that steps.
                input.Activate.IsPressed = false;
                break;
            case "look":
                // The look input lasts exactly one Step and is then zeroed. For example, "look 5
                // 0" turns by one frame's worth of 5 on x.
                input.GUIActions.Look.X = float.Parse(a[1]);
                input.GUIActions.Look.Y = float.Parse(a[2]);
                GameHost.Step();
                input.GUIActions.Look.X = input.GUIActions.Look.Y = 0f;
                break;
            case "fire":
                // The trigger is held for every frame of RunFor. After the release, one more Step
                // runs so that the release itself is processed before printing.
                input.Primary.IsPressed = true;
                GameHost.RunFor(float.Parse(a[1]));
                input.Primary.IsPressed = false;
                GameHost.Step();
                break;
            case "wait":
                GameHost.RunFor(float.Parse(a[1]));
                break;
            case "hud":
                // A Step runs first so that GUI.Draws holds the current frame's calls. Labels are
                // shown once each. Text-less rectangles with alpha of at least 0.9 count as lit
                // heat segments, so one at alpha 1 counts and one at 0.5 does not.
                GameHost.Step();
                var labels = GUI.Draws.Where(d => d.Text != null).Select(d => d.Text).Distinct();
                int lit = GUI.Draws.Count(d => d.Text == null && d.Color.a >= 0.9f);
                Console.WriteLine(GUI.Draws.Count == 0 ? "  HUD: nothing drawn" : $"  HUD: {string.Join(" ", labels)}; heat segments lit: {lit}");
                break;
            case "view":
                // Any word other than "first" selects third person.
                player.PrefersFirstPerson = a[1] == "first";
                player.SetFirstPersonView(player.PrefersFirstPerson, false);
                GameHost.Step();
                break;
            case "status":
                // Using as means a cell without a turret just skips the turret line, and the
                // player line is still printed.
                TileEntityPoweredRangedTrap te = world.GetTileEntity(Pos(a, 1)) as TileEntityPoweredRangedTrap;
                if (te != null)
                {
                    Console.WriteLine($"  turret: ammo [{string.Join(", ", te.ItemSlots.Where(s => !s.IsEmpty()).Select(s => s.count + " " + s.itemValue.ItemClass.Name))}], damage {te.blockValue.damage}, meta {te.blockValue.meta}, user {te.TargetType}, yaw {te.CenteredYaw:0.#}, pitch {te.CenteredPitch:0.#}, powered {te.IsPowered}, lock holder {LockManager.Instance.GetHolder(te)}");
                }
                Console.WriteLine($"  player {player.entityId}: at {player.position}, holding slot {player.inventory.holdingItemIdx}, first person {player.bFirstPersonView}, model shown {player.emodel.Visible}, seated buff {player.Buffs.HasBuff("buffMinigunAnimator")}, alive {player.IsAlive()}, camera window {player.PlayerUI.windowManager.IsWindowOpen("powercamera")}, trap window {player.PlayerUI.windowManager.IsWindowOpen("powerrangedtrap")}");
                break;
            case "inv":
                // Only these fixed item names are counted. Other items given with "give" are not
                // listed.
                foreach (string item in new[] { "ammo556M193", "ammo762mmBulletBall", "ammo762mmBulletHP", "ammo762mmBulletAP", "minigunTurretManual" })
                {
                    Console.WriteLine($"  {item}: {player.PlayerUI.xui.PlayerInventory.CountItem(item)}");
                }
                break;
            case "remove":
                world.SetBlock(Pos(a, 1), BlockValue.Air);
                GameHost.Step();
                break;
            case "kill":
                // Damage of 1000 goes through DamageEntity, so the normal death handling runs
                // rather than the player being removed.
                player.DamageEntity(1000f);
                GameHost.Step();
                break;
            case "rejoin":
                // Rejoining keeps the same player object. It only resets the creation time to now
                // and steps one frame.
                player.CreationTimeSinceLevelLoad = Time.time;
                GameHost.Step();
                break;
            case "close":
                player.PlayerUI.windowManager.Close("powercamera");
                // The window is closed and then two frames run.
                GameHost.Step(2);
                break;
            default:
                Console.WriteLine("  unknown command (type 'help')");
                break;
        }
    }

    /// <summary>
    /// Each feedback line is indented by two spaces to match the command output.
    /// </summary>
    private static void Print()
    {
        foreach (string line in GameHost.TakeFeedback())
        {
            Console.WriteLine("  " + line);
        }
    }
}
