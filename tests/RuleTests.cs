// The rules that the jobs rest on: menu rights, session denials, ammo branches, aim, fire gating,
// cooling, damage retargeting and lock release, each group through the mod as the game calls it.
using System.Linq;
using UnityEngine;
using Xunit;

public class RuleTests : Game
{
    [Fact]
    public void MenuNeedsPlacingRightsAndOwnClaimForTake()
    {
        // Without a claim, the take entry (index 3) is off and the take command returns false.
        Place(claimed: false);
        Assert.False(Menu(At)[3].enabled);
        Assert.False(Do("take"));
        // A claim owned by another player's data turns off every entry. Plain activation without a
        // command also returns false.
        World.LandClaims.Add(new LandClaim { Position = At, Owner = new PersistentPlayerData() });
        Assert.Equal(new[] { false, false, false, false }, Menu(At).Select(c => c.enabled));
        Assert.False(World.GetBlock(At).Block.OnBlockActivated(World, At, World.GetBlock(At), Player));
    }

    [Fact]
    public void SessionIsDeniedToAnotherUserNoPowerOrNoAmmo()
    {
        // Loading works on an unpowered turret, but seating is refused with a tooltip and no lock
        // is taken.
        TileEntityPoweredRangedTrap te = Place(powered: false);
        Give("ammo556M193", 20);
        Do("loadammo");
        Do("useminigun");
        Assert.True(Said("tooltip: This minigun has no power."));
        Assert.Equal(-1, LockManager.Instance.GetHolder(te));

        te.PowerSourceConnected = true;
        EntityPlayer other = GameHost.Spawn<EntityPlayer>("otherPlayer", new Vector3(2f, 1f, 0f));
        // Setting TargetType to another live player's id makes the turret count as in use.
        te.TargetType = other.entityId;
        Do("useminigun");
        Assert.True(Said("tooltip: Someone else is using this minigun."));
        Assert.False(IsOpen("powercamera"));

        // Once the other player leaves the world, the unload empties the turret. Seating then
        // fails for lack of ammo, and the held item stays at slot 0.
        World.Entities.Remove(other);
        Do("unloadammo");
        GameHost.TakeFeedback();
        Do("useminigun");
        Assert.True(Said("tooltip: The minigun has no ammo."));
        Assert.Equal(-1, LockManager.Instance.GetHolder(te));
        Assert.Equal(0, Player.inventory.holdingItemIdx);
    }

    [Fact]
    public void LoadRefusesMixedCalibresFullSlotsNoAmmoAndALockedTurret()
    {
        TileEntityPoweredRangedTrap te = Place();
        Do("loadammo");
        Assert.True(Said("tooltip: You have no 5.56 or 7.62 ammo to load."));
        Give("ammo556M193", 900);
        Give("ammo762mmBulletBall", 10);
        // Carrying both calibres makes plain loadammo ask for a choice and load nothing.
        Do("loadammo");
        Assert.True(Said("tooltip: You carry 5.56 and 7.62 ammo: choose which to load."));
        Assert.Equal(0, Ammo(te));
        // 900 rounds of 5.56 fill every slot, so the 7.62 load is refused and all 10 of those
        // rounds stay carried.
        Do("loadammo556");
        GameHost.TakeFeedback();
        Do("loadammo762");
        Assert.True(Said("tooltip: The minigun's ammo slots are full."));
        Assert.Equal(10, Count("ammo762mmBulletBall"));
        Do("unloadammo");
        // IsLocked alone, with no target set, is enough to refuse loading as in use.
        te.IsLocked = true;
        Do("loadammo556");
        Assert.True(Said("tooltip: Someone else is using this minigun."));
    }

    [Fact]
    public void UnloadRefusesAnotherUserAndEmptyAndDropsWhatDoesNotFit()
    {
        TileEntityPoweredRangedTrap te = Place();
        Do("unloadammo");
        Assert.True(Said("tooltip: The minigun has no ammo."));
        Give("ammo762mmBulletAP", 900);
        Do("loadammo");
        te.TargetType = GameHost.Spawn<EntityPlayer>("otherPlayer", new Vector3(2f, 1f, 0f)).entityId;
        Do("unloadammo");
        Assert.True(Said("tooltip: Someone else is using this minigun."));
        Assert.Equal(900, Ammo(te));
        te.TargetType = -1;
        // The axes and 5.56 rounds take up inventory room, so the 900 rounds of 7.62 don't fit.
        // The drops are expected to total 900.
        Give("toolStoneAxe", 19);
        Give("ammo556M193", 300);
        Do("unloadammo");
        Assert.Equal(900, GameManager.Instance.Drops.Sum(s => s.count));
    }

    [Fact]
    public void AimIsClampedByRangesAndPitchLimits()
    {
        TileEntityPoweredRangedTrap te = Seat();
        // Extreme input is clamped: yaw stops at -60, upward pitch at -22.5 and downward pitch at
        // 20.
        Input.GUIActions.Look.X = -500f;
        Input.GUIActions.Look.Y = 500f;
        GameHost.Step();
        Assert.Equal((-60f, -22.5f), (te.CenteredYaw, te.CenteredPitch));
        Input.GUIActions.Look.Y = -500f;
        GameHost.Step();
        Assert.Equal(20f, te.CenteredPitch);
    }

    [Fact]
    public void FireIsGatedOnPowerAndAmmoAndUnusedTurretsTargetNothing()
    {
        TileEntityPoweredRangedTrap te = Seat(count: 5);
        // With power cut, holding fire spends nothing and plays no dry fire. With power back, the
        // 5 rounds run out within a second and dry fire plays.
        te.PowerSourceConnected = false;
        Fire(0.3f);
        Assert.Equal(5, Ammo(te));
        Assert.False(Said("dryfire"));
        te.PowerSourceConnected = true;
        Fire(1f);
        Assert.Equal(0, Ammo(te));
        Assert.True(Said("sound: dryfire"));

        // After the player leaves, a loaded turret with a zombie 5 cells ahead spends nothing
        // because no user is set.
        Player.PlayerUI.windowManager.Close("powercamera");
        Give("ammo556M193", 50);
        Do("loadammo");
        GameHost.Spawn<EntityAlive>("zombie", new Vector3(0.5f, 1f, 5.5f));
        GameHost.RunFor(1f);
        Assert.Equal(50, Ammo(te));
    }

    [Fact]
    public void CoolOffRunsFasterWhenNobodyUsesTheTurret()
    {
        TileEntityPoweredRangedTrap te = Place();
        AutoTurretFireController fire = FireController(te);
        // With no user, a 0.1-second step raises coolOffTime by 0.2, from 1 to 1.2. With a user
        // set, the same step adds only 0.1, to 1.3.
        fire.coolOffTime = 1f;
        GameHost.Step(1, 0.1f);
        Assert.Equal(1.2f, fire.coolOffTime, 4);
        fire.atc.UserAccessingId = Player.entityId;
        GameHost.Step(1, 0.1f);
        Assert.Equal(1.3f, fire.coolOffTime, 4);
    }

    [Fact]
    public void DamageRetargetingLeavesOtherAmmoAlone()
    {
        Seat("ammo556M193");
        GameHost.Spawn<EntityAlive>("zombie", new Vector3(0.5f, 1f, 20.5f));
        Fire(0.1f);
        // 5.56 rounds keep their 30 damage, unlike the 60 for 7.62.
        Assert.True(Said("zombie hit for 30 "));
    }

    [Fact]
    public void DeathAndRejoinEndTheSessionAndReleaseTheLock()
    {
        TileEntityPoweredRangedTrap te = Seat();
        // Lethal damage ends the session within one step.
        Player.DamageEntity(1000f);
        GameHost.Step();
        Assert.Equal((-1, -1), (te.TargetType, LockManager.Instance.GetHolder(te)));
        Assert.False(IsOpen("powercamera"));

        // A second NewGame gives a player whose creation time is set to now. A turret whose target
        // and lock were set to that player must be freed on the next step.
        EntityPlayerLocal rejoined = GameHost.NewGame();
        TileEntityPoweredRangedTrap again = Place();
        again.TargetType = rejoined.entityId;
        LockManager.Instance.LockRequestLocal(again, null, 0);
        rejoined.CreationTimeSinceLevelLoad = Time.time;
        GameHost.Step();
        Assert.Equal((-1, -1), (again.TargetType, LockManager.Instance.GetHolder(again)));
    }
}
