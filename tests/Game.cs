// Loads the mod once through the stand-in, as the game does, and starts a new game for each test.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Game
{
    /// <summary>
    /// Log lines gathered while the mods load. The static constructor fills this once, so every
    /// test in every derived class checks the same load result.
    /// </summary>
    protected static readonly List<string> LoadLog;
    /// <summary>
    /// Default cell for both Place and Do. The land claim that Place adds uses this same position.
    /// </summary>
    protected static readonly Vector3i At = new Vector3i(0, 1, 0);
    /// <summary>
    /// xUnit builds a new instance for each test, so this initializer gives every test a fresh game
    /// and player. It runs after the static constructor, so mods are always loaded first.
    /// </summary>
    protected readonly EntityPlayerLocal Player = GameHost.NewGame();

    static Game()
    {
        // Mods load once for the whole run. TakeFeedback then hands the lines produced during
        // loading to LoadLog.
        GameHost.LoadMods(GameHost.LocateModsFolder());
        LoadLog = GameHost.TakeFeedback();
    }

    protected static World World => GameManager.Instance.World;
    protected PlayerActionsLocal Input => Player.PlayerUI.playerInput;

    /// <summary>
    /// With claimed true, a land claim owned by the local player's data is added before placing,
    /// and the take entry in the menu depends on that claim. The powered flag goes unchanged to
    /// PlaceBlock.
    /// </summary>
    protected TileEntityPoweredRangedTrap Place(bool powered = true, string name = "minigunTurretManual", bool claimed = true)
    {
        if (claimed)
        {
            World.LandClaims.Add(new LandClaim { Position = At, Owner = GameManager.Instance.LocalPlayerData });
        }
        return GameHost.PlaceBlock(name, At, powered);
    }

    protected void Give(string item, int count) => Player.PlayerUI.xui.PlayerInventory.AddItem(new ItemStack(ItemClass.GetItemClass(item, false).ToItemValue(), count));
    protected int Count(string item) => Player.PlayerUI.xui.PlayerInventory.CountItem(item);

    /// <summary>
    /// Activates the named command on whatever block is at pos, or at At if pos is null. It then
    /// steps one frame so that next-frame effects are visible. The command's own return value is
    /// passed back.
    /// </summary>
    protected bool Do(string command, Vector3i? pos = null)
    {
        Vector3i p = pos ?? At;
        bool result = World.GetBlock(p).Block.OnBlockActivated(command, World, p, World.GetBlock(p), Player);
        GameHost.Step();
        return result;
    }

    /// <summary>
    /// Tests read this array by position, so each index stands for one fixed command.
    /// </summary>
    protected BlockActivationCommand[] Menu(Vector3i pos) => World.GetBlock(pos).Block.GetBlockActivationCommands(World, World.GetBlock(pos), pos, Player);

    /// <summary>Loads ammo and sits at the turret through the useminigun command.</summary>
    protected TileEntityPoweredRangedTrap Seat(string ammo = "ammo762mmBulletBall", int count = 300)
    {
        TileEntityPoweredRangedTrap te = Place();
        Give(ammo, count);
        Do("loadammo");
        Do("useminigun");
        // Drops the feedback from placing, loading and seating so that a later Said sees only what
        // the test itself causes.
        GameHost.TakeFeedback();
        return te;
    }

    /// <summary>
    /// Holds primary fire for the given span of game time. After release it steps once more so the
    /// release is processed before any assertion.
    /// </summary>
    protected void Fire(float seconds)
    {
        Input.Primary.IsPressed = true;
        GameHost.RunFor(seconds);
        Input.Primary.IsPressed = false;
        GameHost.Step();
    }

    protected static bool Said(string text) => GameHost.Feedback.Any(l => l.Contains(text));
    protected bool IsOpen(string window) => Player.PlayerUI.windowManager.IsWindowOpen(window);
    /// <summary>
    /// Adds up the rounds in every item slot, whatever their calibre.
    /// </summary>
    protected static int Ammo(TileEntityPoweredRangedTrap te) => te.ItemSlots.Sum(s => s.count);
    /// <summary>
    /// Looks the component up by type name and returns it as dynamic, so tests call its members at
    /// run time. First throws if no such component exists.
    /// </summary>
    protected static dynamic Controller(TileEntityPoweredRangedTrap te) => te.BlockTransform.gameObject.Components.First(c => c.GetType().Name == "ManualTurretController");
    protected static AutoTurretFireController FireController(TileEntityPoweredRangedTrap te) => te.BlockTransform.GetComponentInChildren<AutoTurretFireController>();
}
