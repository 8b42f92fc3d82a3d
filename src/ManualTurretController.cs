/*
 * Drives a mounted turret's barrel spin, heat, overheat cooldown, muzzle effects, base disc turn
 * and damage effect from block properties and the time of the last shot. Bind attaches a tile
 * entity and caches child transforms and properties, and Update does nothing until that has
 * happened. Each frame Update then re-caches, silences the stock turret loops, turns the disc
 * after the yaw rotator, advances heat and spin, and sets the damage effect weight. Shot handlers
 * record LastShotTime and spawn throttled flash and smoke, and the heat loop counts the turret as
 * firing for 0.2 s after that time. Loop-sound stops are broadcast at the block position and to
 * the current user.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed partial class ManualTurretController : MonoBehaviour
{
    /// <summary>
    /// Rates are per second: spin reaches MaxSpinSpeed 1.5 in 0.3 s while firing and falls back to
    /// zero in 0.5 s.
    /// </summary>
    private const float SpinUpSpeed = 5f;
    private const float SpinDownSpeed = 3f;
    /// <summary>
    /// Heat rises at 5/s and falls at 10/s, so a full heat bar drains in half the time it took to
    /// fill.
    /// </summary>
    private const float HeatUpSpeed = 5f;
    private const float HeatDownSpeed = 10f;
    /// <summary>
    /// Seconds after LastShotTime during which UpdateHeatAndSpin still counts the turret as firing;
    /// UpdateHealthVisual also uses it as a 0.2 health threshold.
    /// </summary>
    private const float ShotVisualWindow = 0.2f;
    private const float MaxSpinSpeed = 1.5f;

    private Animator barrelAnimator;
    private Animator heatAnimator;
    private Animator damageAnimator;
    private AutoTurretFireController fireController;
    /// <summary>
    /// Barrel spin written to the animator's RotateSpeed parameter, kept between 0 and
    /// MaxSpinSpeed.
    /// </summary>
    private float spinSpeed;
    private float lastOverheatDenySoundTime;
    private float lastLoopSuppressionTime;
    private float lastMuzzleVisualTime;
    private float lastSmokeVisualTime;
    /// <summary>
    /// Cooldown state from the previous frame, so the loop sounds are stopped once, on the frame
    /// the cooldown ends.
    /// </summary>
    private bool wasCoolingDown;
    /// <summary>
    /// Set by Bind; together with TileEntity it makes repeated Bind calls for the same entity a
    /// no-op.
    /// </summary>
    private bool bound;

    public TileEntityPoweredRangedTrap TileEntity { get; private set; }
    public float LastShotTime { get; private set; }
    public float HeatCurrent { get; private set; }
    public float HeatCooldown { get; private set; }
    public int CurrentDisplayAmmo { get; set; }
    public Transform Disc { get; private set; }
    public Transform PlayerPlatform { get; private set; }
    public Transform YawRotator { get; private set; }
    public Transform Muzzle { get; private set; }
    public string FireSound { get; private set; }
    public string OverheatSound { get; private set; }
    public string OverheatDenySound { get; private set; }
    public string TargetingSound { get; private set; }
    public string IdleSound { get; private set; }
    public string MuzzleParticle { get; private set; }
    public string MuzzleSmokeParticle { get; private set; }
    public float MuzzleFlashForwardOffset { get; private set; }
    public float MuzzleFlashExtraScale { get; private set; } = 1.25f;
    public float MuzzleFlashVisualInterval { get; private set; } = 0.075f;
    public float MuzzleSmokeVisualInterval { get; private set; } = 0.14f;
    public string MuzzleFlashExtraParticle { get; private set; }
    public bool MuzzleFlashNetworkVisible { get; private set; } = true;
    public bool ShouldSuppressVanillaMuzzleParticles { get; private set; } = true;
    public List<IKController.Target> IkTargets { get; set; }
    public float LastShotEventTime => LastShotTime;

    public void Bind(TileEntityPoweredRangedTrap tileEntity)
    {
        // A null entity is ignored and any earlier binding stays in place.
        if (tileEntity == null)
        {
            return;
        }
        // Binding to a different entity replaces TileEntity and reloads its block properties.
        if (bound && TileEntity == tileEntity)
        {
            return;
        }

        TileEntity = tileEntity;
        bound = true;
        CacheTransforms();
        CacheProperties();
    }

    /// <summary>
    /// Called from Bind and every Update; each lookup only runs while its cached reference is still
    /// missing, so later frames do little work.
    /// </summary>
    public void CacheTransforms()
    {
        Transform root = transform;
        Disc = Disc ?? GameUtils.FindDeepChild(root, "Disc");
        PlayerPlatform = PlayerPlatform ?? GameUtils.FindDeepChild(root, "playerPlatform");
        YawRotator = YawRotator ?? GameUtils.FindDeepChild(root, "Rotate");
        Muzzle = Muzzle ?? GameUtils.FindDeepChild(root, "Muzzle");
        if (barrelAnimator is null)
        {
            barrelAnimator = GetComponent<Animator>();
        }
        if (fireController == null)
        {
            Transform controllerTransform = GameUtils.FindDeepChild(root, "FireController");
            if (controllerTransform != null)
            {
                fireController = controllerTransform.GetComponent<AutoTurretFireController>();
            }
        }
        // Blanking the fire controller's sound names stops it playing its own targeting, idle,
        // wake-up and overheat sounds for this turret.
        if (fireController != null)
        {
            fireController.targetingSound = string.Empty;
            fireController.idleSound = string.Empty;
            fireController.wakeUpSound = string.Empty;
            fireController.overheatSound = string.Empty;
            ApplyVanillaMuzzleParticlePolicy();
        }
        if (heatAnimator == null)
        {
            Transform heat = GameUtils.FindDeepChild(root, "ParticleSystemHeat");
            if (heat != null)
            {
                heatAnimator = heat.GetComponent<Animator>();
                // The heat and damage particle objects are switched on so their animators can run;
                // visibility is then driven by layer weights.
                heat.gameObject.SetActive(true);
            }
        }
        if (damageAnimator == null)
        {
            Transform damage = GameUtils.FindDeepChild(root, "ParticleSystemDamage");
            if (damage != null)
            {
                damageAnimator = damage.GetComponent<Animator>();
                damage.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Marks a shot for heat and spin only, with no flash, smoke or sound.
    /// </summary>
    public void NotifyShot()
    {
        LastShotTime = Time.time;
    }

    /// <summary>
    /// Records the shot, then spawns flash and smoke, each limited by its own interval, so rapid
    /// calls do not spawn an effect on every shot.
    /// </summary>
    public void HandleShotFired(bool playSound)
    {
        LastShotTime = Time.time;
        SpawnThrottledGameMuzzleFlash();
        SpawnThrottledSmokeParticle();
        if (playSound)
        {
            PlayShotSound();
        }
    }

    /// <summary>
    /// Plays the configured FireSound for one shot.
    /// </summary>
    private void PlayShotSound()
    {
        if (!string.IsNullOrEmpty(FireSound))
        {
            PlayAtBlock(FireSound);
        }
    }

    public bool IsCoolingDown()
    {
        return HeatCooldown > 0f;
    }

    /// <summary>
    /// Returns 0 without a tile entity; otherwise heat as a fraction of GetMaxHeat, clamped to
    /// 0..1.
    /// </summary>
    public float GetHeatRatio()
    {
        if (TileEntity == null)
        {
            return 0f;
        }
        float max = GetMaxHeat();
        return max <= 0f ? 0f : Mathf.Clamp01(HeatCurrent / max);
    }

    public void PlayOverheatDeniedSound()
    {
        StopVanillaOverheatLoops();
        string sound = string.IsNullOrEmpty(OverheatDenySound) ? "minigun_overheat" : OverheatDenySound;
        // The repeat limit depends on the sound name: 3 s if it contains "overheat", as the
        // default does, otherwise 0.35 s.
        float cooldown = sound.IndexOf("overheat", StringComparison.OrdinalIgnoreCase) >= 0 ? 3f : 0.35f;
        if (Time.time <= lastOverheatDenySoundTime + cooldown)
        {
            return;
        }
        lastOverheatDenySoundTime = Time.time;
        PlayAtBlock(sound);
    }

    /// <summary>
    /// Plays at the block's world position when the block is loaded; otherwise it plays only
    /// inside the local player's head.
    /// </summary>
    private void PlayAtBlock(string sound)
    {
        if (TileEntity?.BlockTransform != null)
        {
            Audio.Manager.BroadcastPlayByLocalPlayer(TileEntity.BlockTransform.position + Origin.position, sound);
            return;
        }
        Audio.Manager.PlayInsidePlayerHead(sound, -1, 0f, false, false);
    }

    /// <summary>
    /// Stops the configured loops, but only those whose names end in "_lp", then the stock
    /// overheat, retarget and idle loops under both name forms.
    /// </summary>
    public void StopOverheatLoop()
    {
        if (IsLoopingSound(OverheatSound))
        {
            StopLoopSound(OverheatSound);
        }
        if (IsLoopingSound(TargetingSound))
        {
            StopLoopSound(TargetingSound);
        }
        if (IsLoopingSound(IdleSound))
        {
            StopLoopSound(IdleSound);
        }
        StopVanillaOverheatLoops();
        StopLoopSound("turret_retarget_lp");
        StopLoopSound("Electricity/Turret/turret_retarget_lp");
        StopLoopSound("turret_idle_lp");
        StopLoopSound("Electricity/Turret/turret_idle_lp");
    }

    private void StopVanillaOverheatLoops()
    {
        StopLoopSound("turret_overheat_lp");
        StopLoopSound("Electricity/Turret/turret_overheat_lp");
    }

    private static bool IsLoopingSound(string sound)
    {
        return !string.IsNullOrEmpty(sound) && sound.EndsWith("_lp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sends the stop to the block transform position, or to the tile's world position if there is
    /// no transform, and also to the current user entity when there is one.
    /// </summary>
    private void StopLoopSound(string sound)
    {
        if (string.IsNullOrEmpty(sound))
        {
            return;
        }
        if (TileEntity?.BlockTransform != null)
        {
            Audio.Manager.BroadcastStop(TileEntity.BlockTransform.position + Origin.position, sound);
        }
        else if (TileEntity != null)
        {
            Audio.Manager.BroadcastStop(TileEntity.ToWorldPos().ToVector3(), sound);
        }
        int userEntityId = TileEntity != null ? ManualTurretRuntime.GetCurrentUserEntityId(TileEntity) : ManualTurretRuntime.NoUser;
        if (userEntityId != ManualTurretRuntime.NoUser)
        {
            Audio.Manager.BroadcastStop(userEntityId, sound);
        }
    }

    /// <summary>
    /// Either blanks the fire controller's muzzle particle names or copies this turret's configured
    /// names into them, with null turned into an empty string.
    /// </summary>
    public void ApplyVanillaMuzzleParticlePolicy()
    {
        if (fireController == null || TileEntity == null)
        {
            return;
        }
        if (ShouldSuppressVanillaMuzzleParticles)
        {
            fireController.muzzleFireParticle = string.Empty;
            fireController.muzzleSmokeParticle = string.Empty;
        }
        else
        {
            fireController.muzzleFireParticle = MuzzleParticle ?? string.Empty;
            fireController.muzzleSmokeParticle = MuzzleSmokeParticle ?? string.Empty;
        }
    }

    public void SuppressVanillaMuzzleParticles()
    {
        ShouldSuppressVanillaMuzzleParticles = true;
        ApplyVanillaMuzzleParticlePolicy();
    }

    public void SpawnExtraMuzzleFlash()
    {
        HandleShotFired(true);
    }

    private void SpawnThrottledGameMuzzleFlash()
    {
        // The 0.025 s floor on the interval keeps a very small configured value from spawning a
        // flash on every shot; the default 0.075 s allows about 13 flashes a second.
        if (Muzzle == null || string.IsNullOrEmpty(MuzzleParticle))
        {
            return;
        }
        if (Time.time < lastMuzzleVisualTime + Mathf.Max(0.025f, MuzzleFlashVisualInterval))
        {
            return;
        }
        lastMuzzleVisualTime = Time.time;
        SpawnLocalAttachedGameMuzzleFlash();
    }

    private void SpawnThrottledSmokeParticle()
    {
        if (Muzzle == null || string.IsNullOrEmpty(MuzzleSmokeParticle))
        {
            return;
        }
        if (Time.time < lastSmokeVisualTime + Mathf.Max(0.05f, MuzzleSmokeVisualInterval))
        {
            return;
        }
        lastSmokeVisualTime = Time.time;
        // Smoke is placed at the muzzle, offset by Origin.position, and pushed forward along the
        // shot direction when an offset is set; it is drawn at 0.28 alpha with scale clamped to
        // 0.5..2.
        Vector3 position = Muzzle.position + Origin.position;
        if (MuzzleFlashForwardOffset > 0f)
        {
            position += GetShotDirection() * MuzzleFlashForwardOffset;
        }
        ParticleEffect effect = new ParticleEffect(
            MuzzleSmokeParticle,
            position,
            Muzzle.rotation,
            Mathf.Clamp(MuzzleFlashExtraScale, 0.5f, 2f),
            new Color(1f, 1f, 1f, 0.28f),
            null,
            null,
            1f,
            "");
        FireControllerUtils.SpawnParticleEffect(effect, -1);
    }

    /// <summary>
    /// Muzzle rotation turned half a turn around the vertical axis, used for cloned game muzzle flashes.
    /// </summary>
    private Quaternion GetGameMuzzleFlashRotation()
    {
        return Muzzle.rotation * Quaternion.Euler(0f, 180f, 0f);
    }

    /// <summary>
    /// Spawn a non-pooled GameManager particle as a child of Muzzle, client-local only.
    /// </summary>
    private void SpawnLocalAttachedGameMuzzleFlash()
    {
        // Nothing is spawned on a dedicated server.
        if (GameManager.IsDedicatedServer || Muzzle == null)
        {
            return;
        }
        // Flash scale is clamped to 0.5..3, a wider range than the smoke.
        float scale = Mathf.Clamp(MuzzleFlashExtraScale, 0.5f, 3f);
        ParticleEffect effect = new ParticleEffect(
            MuzzleParticle,
            Muzzle.position,
            GetGameMuzzleFlashRotation(),
            scale,
            Color.white,
            null,
            null,
            1f,
            "");
        Transform flash = GameManager.Instance.SpawnParticleEffectClientForceCreation(effect, -1, false);
        if (flash == null)
        {
            return;
        }

        // Parenting with worldPositionStays false and then setting the local transform puts the
        // flash at the forward offset along the muzzle, turned 180° to match
        // GetGameMuzzleFlashRotation.
        flash.SetParent(Muzzle, false);
        flash.localPosition = Vector3.forward * MuzzleFlashForwardOffset;
        flash.localRotation = Quaternion.Euler(0f, 180f, 0f);
        flash.localScale = Vector3.one * scale;

        ParticleSystem[] systems = flash.GetComponentsInChildren<ParticleSystem>(true);
        for (int i = 0; i < systems.Length; i++)
        {
            ParticleSystem.MainModule main = systems[i].main;
            // Make the particles live in muzzle-local space so the flash/smoke follow the turret barrel.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Clear then Play restarts each system from scratch on the newly attached instance.
            systems[i].Clear(true);
            systems[i].Play(true);
        }
    }

    /// <summary>
    /// Prefers the reverse of the fire controller's cone forward, then the muzzle forward, then
    /// this object's forward; the 0.001 squared-length check skips a near-zero vector before
    /// normalising.
    /// </summary>
    private Vector3 GetShotDirection()
    {
        if (fireController?.Cone != null)
        {
            Vector3 dir = -fireController.Cone.forward;
            if (dir.sqrMagnitude > 0.001f)
            {
                return dir.normalized;
            }
        }
        if (Muzzle != null)
        {
            Vector3 dir = Muzzle.forward;
            if (dir.sqrMagnitude > 0.001f)
            {
                return dir.normalized;
            }
        }
        return transform.forward;
    }

    private void Update()
    {
        if (TileEntity == null)
        {
            return;
        }

        // Transforms and properties are refreshed every frame before use, so the steps after them
        // work with current references and block values.
        CacheTransforms();
        CacheProperties();
        SuppressVanillaLoopingTurretAudio();
        UpdateBaseRotation();
        UpdateHeatAndSpin();
        UpdateHealthVisual();
    }

    private void SuppressVanillaLoopingTurretAudio()
    {
        // Throttled to once per second, because each call sends four stop broadcasts.
        if (Time.time <= lastLoopSuppressionTime + 1f)
        {
            return;
        }
        lastLoopSuppressionTime = Time.time;
        StopLoopSound("turret_idle_lp");
        StopLoopSound("Electricity/Turret/turret_idle_lp");
        StopLoopSound("turret_retarget_lp");
        StopLoopSound("Electricity/Turret/turret_retarget_lp");
    }

    /// <summary>
    /// Stops the loops when the component is disabled or destroyed, so they do not keep playing
    /// after it stops updating.
    /// </summary>
    private void OnDisable()
    {
        StopOverheatLoop();
    }

    private void OnDestroy()
    {
        StopOverheatLoop();
    }

    private void CacheProperties()
    {
        if (TileEntity == null)
        {
            return;
        }
        DynamicProperties properties = TileEntity.blockValue.Block.Properties;
        FireSound = properties.GetString("FireSound");
        OverheatSound = properties.GetString("OverheatSound");
        OverheatDenySound = properties.GetString("OverheatDenySound");
        TargetingSound = properties.GetString("TargetingSound");
        IdleSound = properties.GetString("IdleSound");
        MuzzleParticle = properties.GetString("ParticlesMuzzleFire");
        MuzzleFlashExtraParticle = properties.GetString("MuzzleFlashExtraParticle");
        // The smoke particle comes from MuzzleSmokeParticle, or from ParticlesMuzzleSmoke if that
        // key is absent, and is empty when neither exists.
        MuzzleSmokeParticle = properties.Values.ContainsKey("MuzzleSmokeParticle") ? properties.GetString("MuzzleSmokeParticle") : properties.Values.ContainsKey("ParticlesMuzzleSmoke") ? properties.GetString("ParticlesMuzzleSmoke") : string.Empty;
        // Optional keys only override their values when present, so the defaults set in the
        // property initialisers remain otherwise.
        if (properties.Values.ContainsKey("SuppressVanillaMuzzleParticles"))
        {
            ShouldSuppressVanillaMuzzleParticles = properties.GetBool("SuppressVanillaMuzzleParticles");
        }
        // MuzzleFlashScale takes priority over MuzzleFlashExtraScale; a non-positive value is
        // ignored and the previous scale kept.
        if (properties.Values.ContainsKey("MuzzleFlashScale"))
        {
            float scale = properties.GetFloat("MuzzleFlashScale");
            if (scale > 0f)
            {
                MuzzleFlashExtraScale = scale;
            }
        }
        else if (properties.Values.ContainsKey("MuzzleFlashExtraScale"))
        {
            float scale = properties.GetFloat("MuzzleFlashExtraScale");
            if (scale > 0f)
            {
                MuzzleFlashExtraScale = scale;
            }
        }
        if (properties.Values.ContainsKey("MuzzleFlashForwardOffset"))
        {
            float offset = properties.GetFloat("MuzzleFlashForwardOffset");
            // Zero is accepted for the offset, but the intervals below must be strictly positive.
            if (offset >= 0f)
            {
                MuzzleFlashForwardOffset = offset;
            }
        }
        if (properties.Values.ContainsKey("MuzzleFlashVisualInterval"))
        {
            float interval = properties.GetFloat("MuzzleFlashVisualInterval");
            if (interval > 0f)
            {
                MuzzleFlashVisualInterval = interval;
            }
        }
        if (properties.Values.ContainsKey("MuzzleSmokeVisualInterval"))
        {
            float interval = properties.GetFloat("MuzzleSmokeVisualInterval");
            if (interval > 0f)
            {
                MuzzleSmokeVisualInterval = interval;
            }
        }
        if (properties.Values.ContainsKey("MuzzleFlashNetworkVisible"))
        {
            MuzzleFlashNetworkVisible = properties.GetBool("MuzzleFlashNetworkVisible");
        }
    }

    /// <summary>
    /// Max heat is the burst time multiplied by the heat-up rate, so continuous fire fills it in
    /// MinigunBurstFireTime seconds; e.g. a burst time of 2 gives 10. The 0.1 floor keeps it at
    /// least 0.5.
    /// </summary>
    private float GetMaxHeat()
    {
        float burstTime = Mathf.Max(0.1f, TileEntity.blockValue.Block.Properties.GetFloat("MinigunBurstFireTime"));
        return burstTime * HeatUpSpeed;
    }

    private void UpdateHeatAndSpin()
    {
        bool firing = LastShotTime + ShotVisualWindow > Time.time;
        float maxHeat = GetMaxHeat();

        spinSpeed += Time.deltaTime * (firing ? SpinUpSpeed : -SpinDownSpeed);
        HeatCurrent += Time.deltaTime * (firing ? HeatUpSpeed : -HeatDownSpeed);
        spinSpeed = Mathf.Clamp(spinSpeed, 0f, MaxSpinSpeed);
        HeatCurrent = Mathf.Clamp(HeatCurrent, 0f, maxHeat);

        // Heat is clamped to maxHeat, so reaching it means overheat; the deny sound plays only on
        // entry, while HeatCooldown is still zero.
        if (HeatCurrent >= maxHeat)
        {
            if (HeatCooldown <= 0f)
            {
                PlayOverheatDeniedSound();
            }
            // While heat stays at maximum, the cooldown is kept at least MinigunCooldownTime and
            // never shortened.
            HeatCooldown = Mathf.Max(HeatCooldown, TileEntity.blockValue.Block.Properties.GetFloat("MinigunCooldownTime"));
        }

        if (HeatCooldown > 0f)
        {
            // The countdown starts on the same frame it is set.
            HeatCooldown = Mathf.Max(0f, HeatCooldown - Time.deltaTime);
        }

        if (wasCoolingDown && HeatCooldown <= 0f)
        {
            StopOverheatLoop();
        }
        wasCoolingDown = HeatCooldown > 0f;

        if (barrelAnimator != null)
        {
            barrelAnimator.SetFloat("RotateSpeed", spinSpeed);
        }

        // The heat glow starts at one third of maxHeat and rises linearly to 1 at maxHeat; e.g.
        // with maxHeat 10, heat 6.67 gives (6.67 - 3.33) / 6.67 = 0.5. The divisor is at least 1/3
        // because maxHeat is at least 0.5.
        float overheatThreshold = maxHeat / 3f;
        float heatWeight = Mathf.Clamp(HeatCurrent - overheatThreshold, 0f, maxHeat - overheatThreshold) / (maxHeat - overheatThreshold);
        if (barrelAnimator != null)
        {
            barrelAnimator.SetLayerWeight(1, heatWeight);
        }
        if (heatAnimator != null)
        {
            // The heat particle layer runs at a quarter of the barrel's heat weight.
            heatAnimator.SetLayerWeight(1, heatWeight * 0.25f);
        }
    }

    private void UpdateHealthVisual()
    {
        if (damageAnimator == null || TileEntity == null)
        {
            return;
        }
        // The 1 floor on MaxDamage avoids dividing by zero.
        float maxDamage = Mathf.Max(1f, TileEntity.blockValue.Block.MaxDamage);
        float health = (maxDamage - TileEntity.blockValue.damage) / maxDamage;
        // At or below 0.2 health the damage layer weight is 1 - 5 × health, so 0.1 health gives
        // 0.5 and 0 health gives 1; above 0.2 health it is 0.
        float damageWeight = health <= ShotVisualWindow ? 1f - (health * 5f) : 0f;
        damageAnimator.SetLayerWeight(1, damageWeight);
    }

    private void UpdateBaseRotation()
    {
        if (Disc == null || YawRotator == null)
        {
            return;
        }
        // Euler y is in 0..360; values above 180 are shifted so that, for example, 350 becomes
        // -10.
        float yaw = YawRotator.localRotation.eulerAngles.y;
        if (yaw > 180f)
        {
            yaw -= 360f;
        }
        // A ±10° dead zone keeps the disc still for small aims and makes it trail the yaw by 10°
        // beyond that; e.g. yaw 45 gives 35, and yaw -30 gives -20.
        Quaternion target = yaw > 10f
            ? Quaternion.Euler(0f, yaw - 10f, 0f)
            : yaw < -10f
                ? Quaternion.Euler(0f, yaw + 10f, 0f)
                : Quaternion.identity;
        // The lerp factor of deltaTime × 20 closes about a third of the gap each frame at 60 fps,
        // and jumps straight to the target if a frame exceeds 0.05 s.
        Disc.localRotation = Quaternion.Lerp(Disc.localRotation, target, Time.deltaTime * 20f);
    }
}
