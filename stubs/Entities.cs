/*
 * Stand-in for the game host's tile entities, entities, buffs, locks and turret parts. The
 * auto-turret fire controller really fires: one round per shot from the first loaded slot, along
 * its cone, damaging the entity or block on the shot line with the item's base damage.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ILockTarget { }
public interface ILockContext { }

public class TileEntity
{
    public BlockValue blockValue;
    internal Vector3i worldPos;
    public bool IsUserAccessing;
    public Vector3i ToWorldPos() => worldPos;
    public void SetModified() { }
    public void SetUserAccessing(bool value) => IsUserAccessing = value;
    public Transform BlockTransform => GameManager.Instance.World.GetBlockEntity(worldPos)?.transform;
}

public class TileEntityPowered : TileEntity
{
    /// <summary>Whether a power source feeds this block.</summary>
    public bool PowerSourceConnected;

    public bool IsPowered
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => PowerSourceConnected && ((this as TileEntityPoweredBlock)?.IsToggled ?? true);
    }
}

public class TileEntityPoweredBlock : TileEntityPowered
{
    public bool Toggled = true;

    public bool IsToggled
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => Toggled;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateTick(World world) { }
}

public class TileEntityPoweredRangedTrap : TileEntityPoweredBlock, ILockTarget
{
    public ItemStack[] ItemSlots = ItemStack.CreateArray(3);
    public bool IsLocked;
    public int TargetType = -1;
    public float CenteredYaw;
    public float CenteredPitch;
    public bool TryStackItem(ItemStack stack) => ItemStack.StackInto(ItemSlots, stack);
    public void SetSendSlots() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClientUpdate() { }
}

/// <summary>One holder per target. A grant is announced through LockGrantedLocal.</summary>
public class LockManager
{
    public static LockManager Instance { get; internal set; } = new LockManager();
    private readonly Dictionary<ILockTarget, int> holders = new Dictionary<ILockTarget, int>();

    public int GetHolder(ILockTarget target) => holders.TryGetValue(target, out int id) ? id : -1;
    public bool IsLockedByLocalPlayer(ILockTarget target) => GetHolder(target) == GameManager.Instance.World.LocalPlayer.entityId;

    public void LockRequestLocal(ILockTarget target, ILockContext context, ushort flags)
    {
        int local = GameManager.Instance.World.LocalPlayer.entityId;
        int holder = GetHolder(target);
        if (holder != -1 && holder != local)
        {
            GameHost.Report("lock refused: held by " + holder);
            return;
        }
        holders[target] = local;
        LockGrantedLocal(target, context);
    }

    /// <summary>The game's answer to a local request: the lock is now held by the local player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockGrantedLocal(ILockTarget target, ILockContext context) => GameHost.Report("lock granted");

    public void UnlockRequestLocal()
    {
        int local = GameManager.Instance.World.LocalPlayer.entityId;
        foreach (ILockTarget t in new List<ILockTarget>(holders.Keys))
        {
            if (holders[t] == local)
            {
                holders.Remove(t);
                GameHost.Report("lock released");
            }
        }
    }

    /// <summary>Server-side release of whoever holds the target.</summary>
    public void UnlockServer(ILockTarget target)
    {
        if (holders.Remove(target))
        {
            GameHost.Report("lock released by server");
        }
    }
}

public class BuffClass
{
    public static readonly Dictionary<string, BuffClass> Buffs = new Dictionary<string, BuffClass>();
    public string Name;
}

public class EntityBuffs
{
    private readonly HashSet<string> active = new HashSet<string>();
    public bool HasBuff(string name) => active.Contains(name);

    /// <summary>Only buffs declared in a loaded buffs.xml can be added.</summary>
    public bool AddBuff(string name, int instigatorId = -1, bool netSync = true) => BuffClass.Buffs.ContainsKey(name) && active.Add(name);
    public void RemoveBuff(string name, int instigatorId = -1, bool netSync = true) => active.Remove(name);
}

public class IKController : MonoBehaviour
{
    public List<Target> Targets = new List<Target>();

    public class Target
    {
        public AvatarIKGoal avatarGoal;
        public Transform transform;
        public Vector3 position;
        public Vector3 rotation;
    }
}

public class AvatarController : MonoBehaviour
{
    public Animator anim;
    public Entity Entity;
}

public class AvatarMultiBodyController : AvatarController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { }
}

public class EModelBase : MonoBehaviour
{
    public AvatarController avatarController;
    public bool Visible = true;
    public void SetVisible(bool visible, bool isKeepColliders) => Visible = visible;
}

public class Entity : MonoBehaviour
{
    private static int nextId = 171;
    public int entityId = nextId++;
    public World world;
    public Vector3 position;
    public Vector3 rotation;
    public float Health = 100f;
    protected bool dead;

    public void SetPosition(Vector3 pos, bool notifyClients = true)
    {
        position = pos;
        transform.position = pos;
    }

    public void SetRotation(Vector3 rot) => rotation = rot;
    public Vector3i GetBlockPosition() => new Vector3i((int)MathF.Floor(position.x), (int)MathF.Floor(position.y), (int)MathF.Floor(position.z));
    public bool IsAlive() => !dead;
    public bool IsDead() => dead;

    public void PlayOneShot(string sound, bool sound_in_head = false, bool serverSignalOnly = false, bool isUnique = false, object animEvent = null) => GameHost.Report($"sound {sound} at {gameObject.name}");
}

public class EntityAlive : Entity
{
    public EModelBase emodel;
    public EntityBuffs Buffs = new EntityBuffs();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetDead()
    {
        dead = true;
        GameHost.Report($"{gameObject.name} died");
    }

    public void DamageEntity(float amount)
    {
        Health -= amount;
        GameHost.Report($"{gameObject.name} hit for {amount:0.#} (health {Math.Max(0f, Health):0.#})");
        if (Health <= 0f && !dead)
        {
            SetDead();
        }
    }

    public void SetIKTargets(List<IKController.Target> targets)
    {
        IKController ik = emodel.gameObject.GetComponent<IKController>() ?? emodel.gameObject.AddComponent<IKController>();
        ik.Targets = targets;
    }

    public void RemoveIKTargets()
    {
        if (emodel?.gameObject.GetComponent<IKController>() is IKController ik)
        {
            UnityEngine.Object.Destroy(ik);
        }
    }
}

public class EntityPlayer : EntityAlive
{
    public Inventory inventory = new Inventory();
    public Inventory saveInventory;
    public int saveHoldingItemIdxBeforeAttach;
    public float CreationTimeSinceLevelLoad;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetDead() => base.SetDead();

    /// <summary>Leaves an attachment: the saved inventory and held slot come back.</summary>
    public void Detach()
    {
        inventory = saveInventory;
        inventory.holdingItemIdx = saveHoldingItemIdxBeforeAttach;
        saveInventory = null;
    }

    public Vector3 GetDropPosition() => position + Vector3.forward;
}

public class vp_FPCamera : MonoBehaviour
{
    public Transform Transform => transform;
}

public class PlayerMoveController
{
    public Vector2 Sensitivity = new Vector2(1f, 1f);
    public Vector2 GetCameraInputSensitivity() => Sensitivity;
}

public class EntityPlayerLocal : EntityPlayer
{
    public static List<Color> crosshairColors = new List<Color> { Color.white, new Color(1f, 0f, 0f) };
    public LocalPlayerUI PlayerUI;
    public bool bFirstPersonView = true;
    public bool PrefersFirstPerson = true;
    public bool AimingGun;
    public bool isSpectator;
    public bool CameraAttached = true;
    public bool HoldingItemShown = true;
    public bool WeaponHolstered;
    public PlayerMoveController MoveController = new PlayerMoveController();
    public vp_FPCamera vp_FPCamera;

    public void SwitchToPreferredCameraMode(bool instant) => bFirstPersonView = PrefersFirstPerson;
    public void SetFirstPersonView(bool firstPerson, bool lerp) => bFirstPersonView = firstPerson;
    public void SetCameraAttachedToPlayer(bool attached, bool lerp) => CameraAttached = attached;
    public void ShowHoldingItemLayer(bool show) => HoldingItemShown = show;
    public void HolsterWeapon(bool holster) => WeaponHolstered = holster;
}

public interface IPowerSystemCamera
{
    void SetConeColor(Color color);
    void SetConeActive(bool active);
    void SetLaserActive(bool active);
    void SetUserAccessing(int entityId);
}

public class AutoTurretYawLerp : MonoBehaviour { }
public class AutoTurretPitchLerp : MonoBehaviour { }

/// <summary>Turns the yaw and pitch parts to the tile entity's centred aim each frame.</summary>
public class AutoTurretController : MonoBehaviour, IPowerSystemCamera
{
    public AutoTurretFireController FireController;
    public AutoTurretYawLerp YawController;
    public AutoTurretPitchLerp PitchController;
    public Transform Cone;
    public Transform Laser;
    public TileEntityPoweredRangedTrap TileEntity;
    public int UserAccessingId = -1;
    public Color ConeColor;
    public bool ConeActive;
    public bool LaserActive;

    public void SetConeColor(Color color) => ConeColor = color;
    public void SetConeActive(bool active) => ConeActive = active;
    public void SetLaserActive(bool active) => LaserActive = active;
    public void SetUserAccessing(int entityId) => UserAccessingId = entityId;

    private void Update()
    {
        if (TileEntity == null || YawController == null || PitchController == null)
        {
            return;
        }
        YawController.transform.localRotation = Quaternion.Euler(0f, TileEntity.CenteredYaw, 0f);
        PitchController.transform.localRotation = Quaternion.Euler(-TileEntity.CenteredPitch, 0f, 0f);
    }
}

public class AutoTurretFireController : MonoBehaviour
{
    public TileEntityPoweredRangedTrap TileEntity;
    public AutoTurretController atc;
    public Transform Muzzle;
    public Transform Cone => atc?.Cone;
    public string targetingSound = "turret_retarget_lp";
    public string idleSound = "turret_idle_lp";
    public string wakeUpSound = "turret_wakeup";
    public string overheatSound = "turret_overheat_lp";
    public string muzzleFireParticle = "muzzle_flash_turret";
    public string muzzleSmokeParticle = "muzzle_smoke_turret";
    public float coolOffTime;
    public float coolOffTimeMax = 5f;
    public float burstFireTimeMax = 12f;
    public float roundsPerSecond = 10f;
    public float range = 60f;
    private float burstTime;
    private float nextShotTime;
    private bool triggerHeld;
    private EntityAlive target;

    /// <summary>Holds the trigger for this frame; a release lets go at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerFire(bool buttonPressed) => triggerHeld = buttonPressed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (TileEntity == null)
        {
            return;
        }
        if (coolOffTime > 0f)
        {
            coolOffTime += Time.deltaTime;
            if (coolOffTime >= coolOffTimeMax)
            {
                coolOffTime = 0f;
            }
        }
        target = null;
        if (atc.UserAccessingId == -1)
        {
            findTarget();
        }
        bool firing = (triggerHeld || target != null) && coolOffTime <= 0f && TileEntity.IsPowered;
        triggerHeld = false;
        burstTime = firing ? burstTime + Time.deltaTime : 0f;
        if (burstTime >= burstFireTimeMax)
        {
            coolOffTime = Time.deltaTime;
            burstTime = 0f;
            if (!string.IsNullOrEmpty(overheatSound))
            {
                Audio.Manager.BroadcastPlayByLocalPlayer(transform.position, overheatSound);
            }
        }
        else if (firing && Time.time >= nextShotTime)
        {
            nextShotTime = Time.time + 1f / roundsPerSecond;
            Fire();
        }
    }

    /// <summary>Picks the nearest living non-player entity in range as the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void findTarget()
    {
        float best = range;
        foreach (Entity e in GameManager.Instance.World.Entities)
        {
            float d = (e.position - transform.position).magnitude;
            if (e is EntityAlive alive && !(e is EntityPlayer) && alive.IsAlive() && d < best)
            {
                best = d;
                target = alive;
            }
        }
    }

    /// <summary>
    /// Takes one round from the first loaded slot and hits the nearest entity or block on the line
    /// from the cone along its back axis.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fire()
    {
        ItemStack round = Array.Find(TileEntity.ItemSlots, s => !s.IsEmpty());
        if (round == null)
        {
            return;
        }
        ItemValue ammo = round.itemValue.Clone();
        round.count--;
        if (!string.IsNullOrEmpty(muzzleFireParticle))
        {
            FireControllerUtils.SpawnParticleEffect(new ParticleEffect(muzzleFireParticle, Muzzle.position, Muzzle.rotation, 1f, Color.white, null, null, 1f, ""), -1);
        }
        Vector3 origin = Cone.position;
        Vector3 dir = (target != null ? target.position + Vector3.up - origin : -Cone.forward).normalized;
        World world = GameManager.Instance.World;
        EntityAlive hitEntity = null;
        float hitAlong = range;
        foreach (Entity e in world.Entities)
        {
            Vector3 to = e.position + Vector3.up - origin;
            float along = Vector3.Dot(to, dir);
            if (e is EntityAlive alive && alive.IsAlive() && e.entityId != TileEntity.TargetType && along > 0f && along < hitAlong && (to - dir * along).magnitude < 0.6f)
            {
                hitEntity = alive;
                hitAlong = along;
            }
        }
        Vector3i own = TileEntity.ToWorldPos();
        for (float t = 0f; t < hitAlong; t += 0.05f)
        {
            Vector3 p = origin + dir * t;
            Vector3i cell = new Vector3i((int)MathF.Floor(p.x), (int)MathF.Floor(p.y), (int)MathF.Floor(p.z));
            BlockValue bv = world.GetBlock(cell);
            if (!bv.isair && !(bv.ischild ? bv.Block.multiBlockPos.GetParentPos(cell, bv) : cell).Equals(own))
            {
                int damage = (int)GetDamageBlock(ammo, bv);
                bv.Block.DamageBlock(world, new BlockValueRef(cell), bv, damage, TileEntity.TargetType, null, false, false);
                return;
            }
        }
        hitEntity?.DamageEntity(GetDamageEntity(ammo));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDamageEntity(ItemValue _itemValue) => _itemValue.ItemClass.EntityDamage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDamageBlock(ItemValue _itemValue, BlockValue _blockValue) => _itemValue.ItemClass.BlockDamage;
}
