// One test for each job in JOBS.md, run through the mod as the stand-in game loads and calls it.
using System.Linq;
using UnityEngine;
using Xunit;

public class JobTests : Game
{
    [Fact]
    public void ModLoadAppliesPatchesAndCreatesTheHud()
    {
        // Exact line written when the patches load. Any load line that starts with "error" fails
        // the test.
        Assert.Contains("log: [MountedMinigun] 3.0 patches loaded.", LoadLog);
        Assert.DoesNotContain(LoadLog, l => l.StartsWith("error"));
        // The overlay must exist among the root objects right after loading, before any turret is
        // placed.
        Assert.Contains(GameObject.Roots, g => g.name == "MountedMinigunMountedDisplayOverlay");
    }

    [Fact]
    public void ModelActivationWiresTheTurretParts()
    {
        TileEntityPoweredRangedTrap te = Place();
        AutoTurretController atc = te.BlockTransform.GetComponent<AutoTurretController>();
        // The controller found by type name must refer to the same tile entity that Place
        // returned.
        Assert.Same(te, Controller(te).TileEntity);
        Assert.Equal("Muzzle", atc.FireController.Muzzle.gameObject.name);
        Assert.Equal("Cone", atc.Cone.gameObject.name);
        Assert.Equal("Laser", atc.Laser.gameObject.name);
        Assert.NotNull(atc.YawController);
        Assert.NotNull(atc.PitchController);

        // A transform with no children gives the activation hook none of the turret parts. It is
        // expected to warn with the cell position.
        BlockEntityData bare = new BlockEntityData { transform = new GameObject("bare").transform };
        te.blockValue.Block.OnBlockEntityTransformBeforeActivated(World, new Vector3i(5, 1, 5), te.blockValue, bare);
        Assert.True(Said("warning: [MountedMinigun] Missing required turret transforms at 5, 1, 5"));
    }

    [Fact]
    public void ActivationMenuFollowsRightsAmmoAndClaim()
    {
        Place();
        // With nothing loaded, only the third of the four commands is off. Loading ammo turns that
        // same entry on.
        Assert.Equal(new[] { true, true, false, true }, Menu(new Vector3i(0, 2, 0)).Select(c => c.enabled));
        Give("ammo556M193", 10);
        Do("loadammo");
        Assert.True(Menu(At)[2].enabled);
    }

    [Fact]
    public void UseMinigunSeatsThePlayerThroughTheLock()
    {
        TileEntityPoweredRangedTrap te = Seat();
        // Seating stores the player's entity id as TargetType, takes the tile entity lock,
        // switches the held item to the dummy slot and opens the camera window.
        Assert.Equal(Player.entityId, te.TargetType);
        Assert.Equal(Player.entityId, LockManager.Instance.GetHolder(te));
        Assert.Equal(Player.inventory.DUMMY_SLOT_IDX, Player.inventory.holdingItemIdx);
        Assert.True(IsOpen("powercamera"));
    }

    [Fact]
    public void TrapWindowStartsTheSessionThroughThePreview()
    {
        TileEntityPoweredRangedTrap te = Place();
        GameHost.OpenTrapWindow(At);
        // Look input while the trap window is open must leave the yaw at zero.
        Input.GUIActions.Look.X = 30f;
        GameHost.Step();
        Input.GUIActions.Look.X = 0f;
        Assert.True(IsOpen("powerrangedtrap"));
        Assert.Equal(0f, te.CenteredYaw);
        Player.PlayerUI.windowManager.Close("powerrangedtrap");
        // Once ammo is loaded, opening the same window seats the player. The camera view opens in
        // its place.
        Give("ammo556M193", 50);
        Do("loadammo");
        GameHost.OpenTrapWindow(At);
        Assert.True(IsOpen("powercamera"));
        Assert.False(IsOpen("powerrangedtrap"));
        Assert.Equal(Player.entityId, te.TargetType);
    }

    [Fact]
    public void LoadAmmoMovesRoundsIntoTheTurret()
    {
        TileEntityPoweredRangedTrap te = Place();
        Give("ammo556M193", 250);
        // The options command is expected to load ammo too. All 250 rounds move across, emptying
        // the inventory.
        Assert.True(Do("options"));
        Assert.Equal(250, Ammo(te));
        Assert.Equal(0, Count("ammo556M193"));
        Assert.True(Said("tooltip: Loaded 250 rounds."));
    }

    [Fact]
    public void UnloadAmmoReturnsRoundsToTheInventory()
    {
        TileEntityPoweredRangedTrap te = Place();
        Give("ammo762mmBulletHP", 120);
        // loadammo762 loads the 7.62 rounds. Unloading then returns all 120 to the inventory.
        Do("loadammo762");
        Do("unloadammo");
        Assert.Equal(0, Ammo(te));
        Assert.Equal(120, Count("ammo762mmBulletHP"));
        Assert.True(Said("tooltip: Unloaded 120 rounds."));
    }

    [Fact]
    public void TakeReturnsAmmoThenTheBlock()
    {
        Place();
        Give("ammo556M193", 40);
        Do("loadammo556");
        // Take gives the loaded ammo back at once. The block is removed only after about two
        // seconds, which RunFor(2.1f) covers, and then it is in the inventory.
        Assert.True(Do("take"));
        Assert.Equal(40, Count("ammo556M193"));
        GameHost.RunFor(2.1f);
        Assert.True(World.GetBlock(At).isair);
        Assert.Equal(1, Count("minigunTurretManual"));
    }

    [Fact]
    public void RadialOffersTheAmmoSubmenuWithBothCalibres()
    {
        TileEntityPoweredRangedTrap te = Place();
        Give("ammo556M193", 30);
        Give("ammo762mmBulletAP", 20);
        GameHost.OpenRadial(At);
        // Entry 1 with button 0 opens the ammo submenu. It lists both calibres because both are
        // carried.
        GameHost.Radial.selectedIndex = 1;
        UnityEngine.Input.ButtonsDown.Add(0);
        GameHost.Step();
        Assert.Equal(new[] { "Load 5.56 Ammo", "Load 7.62 Ammo" }, GameHost.Radial.menuItem.Select(e => e.Text));
        // Button 1 goes back to the main menu, whose first entry is Use Minigun.
        UnityEngine.Input.ButtonsDown.Add(1);
        GameHost.Step();
        Assert.Equal("Use Minigun", GameHost.Radial.menuItem[0].Text);
        // The first press reopens the submenu. The second picks its entry 1, loading the 20 AP
        // rounds of 7.62.
        GameHost.Radial.selectedIndex = 1;
        UnityEngine.Input.ButtonsDown.Add(0);
        GameHost.Step();
        GameHost.Radial.selectedIndex = 1;
        UnityEngine.Input.ButtonsDown.Add(0);
        GameHost.Step();
        Assert.Equal(20, Ammo(te));
        Assert.Equal("ammo762mmBulletAP", te.ItemSlots[0].itemValue.ItemClass.Name);
    }

    [Fact]
    public void CameraViewAimsAndClosingEndsTheSession()
    {
        TileEntityPoweredRangedTrap te = Seat();
        Input.GUIActions.Look.X = 30f;
        GameHost.Step();
        Input.GUIActions.Look.X = 0f;
        // An input of 30 moves the yaw by 15 degrees, checked to three decimal places.
        Assert.Equal(15f, te.CenteredYaw, 3);
        GameHost.Step();
        Transform camera = te.BlockTransform.FindInChilds("camera");
        // After one more step, the first-person camera sits 0.035 units behind the turret's camera
        // transform along that transform's forward axis.
        Assert.True((Player.vp_FPCamera.Transform.position - (camera.position - camera.forward * 0.035f)).magnitude < 0.001f);
        Player.PlayerUI.windowManager.Close("powercamera");
        // Two steps after the window closes, the target id and the lock holder are both back to
        // -1.
        GameHost.Step(2);
        Assert.Equal(-1, te.TargetType);
        Assert.Equal(-1, LockManager.Instance.GetHolder(te));
    }

    [Fact]
    public void FireGatingLetsAPoweredLoadedTurretFire()
    {
        TileEntityPoweredRangedTrap te = Seat();
        Fire(0.5f);
        // Half a second of fire must spend between 4 and 10 of the 300 rounds.
        Assert.InRange(Ammo(te), 290, 296);
    }

    [Fact]
    public void FireHandlingPlaysTheShotAndWearsTheBlock()
    {
        TileEntityPoweredRangedTrap te = Seat("ammo762mmBulletAP");
        Fire(0.5f);
        int fired = 300 - Ammo(te);
        // Each shot yields one minigun_fire line and 3 points of block damage. For example, 5
        // shots give 5 lines and damage 15.
        Assert.Equal(fired, GameHost.Feedback.Count(l => l.EndsWith(": minigun_fire")));
        Assert.Equal(fired * 3, te.blockValue.damage);
    }

    [Fact]
    public void Damage762IsRetargetedAndCappedByMaterial()
    {
        Seat();
        // The zombie stands 20 cells straight ahead. 7.62 ball is expected to hit it for 60.
        GameHost.Spawn<EntityAlive>("zombie", new Vector3(0.5f, 1f, 20.5f));
        Fire(0.1f);
        Assert.True(Said("zombie hit for 60 "));
        // A wood block 10 cells ahead in the line of fire takes only 10 damage.
        World.SetBlock(new Vector3i(0, 2, 10), new BlockValue { type = Block.GetBlockByName("woodBlock").blockID });
        Fire(0.1f);
        Assert.True(Said("block woodBlock at 0, 2, 10 took 10 damage"));
    }

    [Fact]
    public void HeatOverheatsIntoTheConfiguredCooldown()
    {
        TileEntityPoweredRangedTrap te = Seat();
        // 3.5 seconds of steady fire overheats the gun. During the cooldown the barrel keeps
        // spinning, further fire spends no rounds, and 4 more seconds end it.
        Fire(3.5f);
        Assert.True(Controller(te).IsCoolingDown());
        Assert.True(Said("minigun_overheat"));
        Assert.True(te.BlockTransform.GetComponent<Animator>().Floats["RotateSpeed"] > 0f);
        int ammo = Ammo(te);
        Fire(1f);
        Assert.Equal(ammo, Ammo(te));
        GameHost.RunFor(4f);
        Assert.False(Controller(te).IsCoolingDown());
    }

    [Fact]
    public void HudDrawsAmmoAndHeatOfTheActiveTurret()
    {
        Seat(count: 123);
        GameHost.Step();
        // One frame's distinct texts must be exactly AMMO, the loaded count and HEAT, in that
        // order. After the view closes, nothing is drawn.
        Assert.Equal(new[] { "AMMO", "123", "HEAT" }, GUI.Draws.Where(d => d.Text != null).Select(d => d.Text).Distinct());
        Player.PlayerUI.windowManager.Close("powercamera");
        GameHost.Step(2);
        Assert.Empty(GUI.Draws);
    }

    [Fact]
    public void SeatingPosesAThirdPersonPlayerAndRestoresAfter()
    {
        TileEntityPoweredRangedTrap te = Seat();
        // Third-person view is needed for the pose checks: two IK targets, crouching, the player
        // placed on the playerPlatform child, and the body hidden.
        Player.SetFirstPersonView(false, false);
        GameHost.Step(3);
        Assert.Equal(2, Player.emodel.GetComponent<IKController>().Targets.Count);
        Assert.True(Player.emodel.avatarController.anim.Bools["IsCrouching"]);
        Assert.True((Player.position - te.BlockTransform.FindInChilds("playerPlatform").position).magnitude < 0.001f);
        Assert.False(Player.emodel.Visible);
        Player.PlayerUI.windowManager.Close("powercamera");
        GameHost.Step(2);
        // After leaving, the held item returns to slot 0, the body shows again and the IK
        // controller is gone.
        Assert.Equal(0, Player.inventory.holdingItemIdx);
        Assert.True(Player.emodel.Visible);
        Assert.Null(Player.emodel.GetComponent<IKController>());
    }

    [Fact]
    public void BlockRemovalEndsTheSessionAndReleasesTheLock()
    {
        TileEntityPoweredRangedTrap te = Seat();
        // Turning the block to air while seated must, within one step, free the lock, close the
        // view and remove the animator buff.
        World.SetBlock(At, BlockValue.Air);
        GameHost.Step();
        Assert.Equal(-1, LockManager.Instance.GetHolder(te));
        Assert.False(IsOpen("powercamera"));
        Assert.False(Player.Buffs.HasBuff("buffMinigunAnimator"));
    }

    [Fact]
    public void SelfPoweredTurretNeedsNoPowerSource()
    {
        // Placed without power, this variant still reports itself powered and toggled on.
        TileEntityPoweredRangedTrap te = Place(powered: false, name: "minigunTurretManualSelfPowered");
        Assert.True(te.IsPowered);
        Assert.True(te.IsToggled);
        World.SetBlockRPC(At, te.blockValue);
        // Bit value 2 of the meta must still be set after the block is written back through
        // SetBlockRPC.
        Assert.Equal(2, World.GetBlock(At).meta & 2);
    }
}
