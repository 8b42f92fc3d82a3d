/*
 * Runs a player-manned turret session. A manual turret is a ranged-trap tile entity whose block is
 * BlockManualTurret, and its TargetType field holds the entity id of the player using it, or
 * NoUser when it is free. A session starts either from a lock request (RequestSessionLock, then
 * BeginSessionFromLock) or from the trap window. It checks for another user, power, ammo and a
 * camera, parks the player's held item in the dummy slot and opens a camera view. Each frame,
 * UpdateCamera turns look input into clamped yaw and pitch plus fire, and UpdateAmmoState turns
 * drops in the ammo count into shot events. EndSession or UpdatePlayerAttachment later restores
 * the player. Static state shared across calls holds the attached player ids, the active local
 * turret, per-player sound-stop times and a thread-static marker for the turret currently firing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static partial class ManualTurretRuntime {
    /// <summary>
    /// Sentinel stored in TargetType when nobody uses the turret; every user-id check in this class
    /// compares against it.
    /// </summary>
    public const int NoUser = -1;
    private const string AnimatorBuff = "buffMinigunAnimator";
    private const string DefaultOverheatLoopSound = "turret_overheat_lp";
    private const string VanillaOverheatLoopSound = "Electricity/Turret/turret_overheat_lp";
    /// <summary>
    /// ThreadStatic gives each thread its own value, so a fire scope opened on one thread is
    /// invisible to others. BeginManualFireScope sets it and TryGetCurrentManualFireUser reads it.
    /// </summary>
    [ThreadStatic]
    private static TileEntityPoweredRangedTrap firingManualTurret;
    /// <summary>
    /// Ids of players currently seated on a turret. Ids are added when a session starts or an
    /// attachment is refreshed, and removed only in RestorePlayerAfterManualTurret.
    /// </summary>
    private static readonly HashSet<int> manualTurretAttachedPlayerIds = new HashSet<int>();
    /// <summary>
    /// Per player, the Time.time of the last loop-sound stop; StopKnownManualTurretLoops uses it as
    /// a throttle.
    /// </summary>
    private static readonly Dictionary<int, float> lastLoopStopTimeByPlayerId = new Dictionary<int, float>();
    /// <summary>
    /// Looked up once by reflection: the public instance LockRequestLocal overload taking
    /// (ILockTarget, ILockContext, ushort). It is null if no such overload exists, which
    /// RequestNativeSessionLock checks before invoking.
    /// </summary>
    private static readonly System.Reflection.MethodInfo lockRequestLocalScalarMethod =
        typeof(LockManager).GetMethod(
            "LockRequestLocal",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
            null,
            new Type[] { typeof(ILockTarget), typeof(ILockContext), typeof(ushort) },
            null);

    private static TileEntityPoweredRangedTrap activeLocalTurret;
    public static TileEntityPoweredRangedTrap ActiveLocalTurret {
        get { return activeLocalTurret; }
    }

    /// <summary>
    /// Either condition is enough: the primary player is in the attached set, or is recorded as the
    /// active turret's user.
    /// </summary>
    public static bool IsActiveLocalManualSession() {
        if (!IsManual(activeLocalTurret)) {
            return false;
        }

        EntityPlayerLocal localPlayer = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (localPlayer == null) {
            return false;
        }

        return manualTurretAttachedPlayerIds.Contains(localPlayer.entityId)
            || GetCurrentUserEntityId(activeLocalTurret) == localPlayer.entityId;
    }
    public static bool IsManual(TileEntityPoweredRangedTrap tileEntity) {
        return tileEntity != null && tileEntity.blockValue.Block is BlockManualTurret;
    }
    /// <summary>
    /// Self-powered means a manual turret whose block property RequiredPower is 0.
    /// </summary>
    public static bool IsSelfPowered(TileEntityPowered tileEntity) {
        TileEntityPoweredRangedTrap manual = tileEntity as TileEntityPoweredRangedTrap;
        return manual != null && IsManual(manual) && manual.blockValue.Block.Properties.GetInt("RequiredPower") == 0;
    }
    public static bool IsPowered(TileEntityPoweredRangedTrap tileEntity) {
        return IsManual(tileEntity) && tileEntity.IsPowered;
    }
    /// <summary>
    /// For a non-manual trap this returns NoUser without reading TargetType, since that field is
    /// only treated as a user id on manual turrets.
    /// </summary>
    public static int GetCurrentUserEntityId(TileEntityPoweredRangedTrap tileEntity) {
        return IsManual(tileEntity) ? tileEntity.TargetType : NoUser;
    }
    /// <summary>
    /// Writes nothing for non-manual traps, so their TargetType keeps its own meaning.
    /// </summary>
    public static void SetCurrentUserEntityId(TileEntityPoweredRangedTrap tileEntity, int entityId) {
        if (IsManual(tileEntity)) {
            tileEntity.TargetType = entityId;
        }
    }

    /// <summary>
    /// The id must resolve in the current world to an EntityPlayer; a missing world or entity gives
    /// false.
    /// </summary>
    private static bool IsValidPlayerEntityId(int entityId) {
        return entityId != NoUser && GameManager.Instance?.World?.GetEntity(entityId) is EntityPlayer;
    }
    /// <summary>
    /// Without force, a repeat call for the same player within 2 seconds does nothing. For example,
    /// after a stop at time 10.0, calls up to 12.0 return early. Both sound names are stopped
    /// because either loop may be playing.
    /// </summary>
    public static void StopKnownManualTurretLoops(EntityPlayer player, bool force = false) {
        if (player == null) {
            return;
        }

        float lastStopTime;
        if (!force && lastLoopStopTimeByPlayerId.TryGetValue(player.entityId, out lastStopTime)
            && Time.time <= lastStopTime + 2f) {
            return;
        }

        lastLoopStopTimeByPlayerId[player.entityId] = Time.time;
        Audio.Manager.BroadcastStop(player.entityId, DefaultOverheatLoopSound);
        Audio.Manager.BroadcastStop(player.entityId, VanillaOverheatLoopSound);
    }

    /// <summary>
    /// Sums count over every non-empty slot with a positive count; a null slot array gives 0.
    /// </summary>
    public static int CountAmmo(TileEntityPoweredRangedTrap tileEntity) {
        if (tileEntity?.ItemSlots == null) {
            return 0;
        }

        int result = 0;
        for (int i = 0; i < tileEntity.ItemSlots.Length; i++) {
            ItemStack stack = tileEntity.ItemSlots[i];
            if (!stack.IsEmpty() && stack.count > 0) {
                result += stack.count;
            }
        }

        return result;
    }
    /// <summary>
    /// Reuses the controller on the block transform or adds one, and rebinds it to this tile entity
    /// on every call, so the result is always tied to the turret passed in.
    /// </summary>
    public static ManualTurretController GetController(TileEntityPoweredRangedTrap tileEntity) {
        if (!IsManual(tileEntity) || tileEntity.BlockTransform == null) {
            return null;
        }

        ManualTurretController result = tileEntity.BlockTransform.GetComponent<ManualTurretController>()
            ?? tileEntity.BlockTransform.gameObject.GetOrAddComponent<ManualTurretController>();
        result.Bind(tileEntity);
        return result;
    }
    /// <summary>
    /// Entry from the trap window; the window's camera preview is passed along so the session opens
    /// through it instead of the direct camera path.
    /// </summary>
    public static void BeginSession(XUiC_PowerRangedTrapWindowGroup owner) {
        if (!(owner?.tileEntity is TileEntityPoweredRangedTrap tileEntity) || !IsManual(tileEntity)) {
            return;
        }

        TryBeginSession(tileEntity, owner.xui?.playerUI?.entityPlayer, owner.cameraWindowPreview);
    }
    /// <summary>
    /// True means handled, not granted. It is true when another live player holds the turret
    /// (denial shown) and when the local player already holds the lock or is already seated; only
    /// the reflected request can yield false. A stale user id that no longer resolves to a player
    /// does not block.
    /// </summary>
    public static bool RequestSessionLock(TileEntityPoweredRangedTrap tileEntity, EntityPlayerLocal player) {
        if (!IsManual(tileEntity) || player == null) {
            return false;
        }

        int currentUserEntityId = GetCurrentUserEntityId(tileEntity);
        if (currentUserEntityId != NoUser
            && currentUserEntityId != player.entityId
            && GameManager.Instance?.World?.GetEntity(currentUserEntityId) is EntityPlayer) {
            Audio.Manager.PlayInsidePlayerHead("ui_denied");
            GameManager.ShowTooltip(player, Localization.Get("ttMinigunInUse"));
            return true;
        }

        // Already locked locally or already seated: no new request is sent, so repeated use does
        // not lock twice.
        if (LockManager.Instance.IsLockedByLocalPlayer(tileEntity)
            || (currentUserEntityId == player.entityId && manualTurretAttachedPlayerIds.Contains(player.entityId))) {
            return true;
        }

        return RequestNativeSessionLock(tileEntity);
    }
    /// <summary>
    /// Invokes the reflected method with a null context and 0 for the ushort. Exceptions thrown
    /// inside the call arrive wrapped in TargetInvocationException, so the inner message is logged
    /// when present.
    /// </summary>
    private static bool RequestNativeSessionLock(ILockTarget lockTarget) {
        if (lockTarget == null || lockRequestLocalScalarMethod == null) {
            Log.Error("[MountedMinigun] Native 3.0 LockManager scalar lock request method was not found.");
            return false;
        }

        try {
            lockRequestLocalScalarMethod.Invoke(LockManager.Instance, new object[] { lockTarget, null, (ushort)0 });
            return true;
        } catch (System.Reflection.TargetInvocationException ex) {
            Log.Error("[MountedMinigun] Native 3.0 LockManager lock request failed: " + (ex.InnerException?.Message ?? ex.Message));
            return false;
        } catch (Exception ex) {
            Log.Error("[MountedMinigun] Could not invoke native 3.0 LockManager lock request: " + ex.Message);
            return false;
        }
    }
    /// <summary>
    /// Success is judged from state afterwards, because TryBeginSession also returns true for
    /// denials. Only a recorded user plus attachment keeps the lock.
    /// </summary>
    public static void BeginSessionFromLock(TileEntityPoweredRangedTrap tileEntity, EntityPlayerLocal player) {
        TryBeginSession(tileEntity, player);
        if (IsManual(tileEntity)
            && player != null
            && GetCurrentUserEntityId(tileEntity) == player.entityId
            && manualTurretAttachedPlayerIds.Contains(player.entityId)) {
            return;
        }

        // If the session or attachment could not be established, release the lock taken for it.
        ReleaseLocalSessionLock(tileEntity);
    }
    /// <summary>
    /// Releases only when the local player holds the lock on this exact tile entity.
    /// </summary>
    public static void ReleaseLocalSessionLock(TileEntityPoweredRangedTrap tileEntity) {
        if (!IsManual(tileEntity) || !LockManager.Instance.IsLockedByLocalPlayer(tileEntity)) {
            return;
        }

        LockManager.Instance.UnlockRequestLocal();
    }
    public static bool TryBeginSession(TileEntityPoweredRangedTrap tileEntity, EntityPlayerLocal player) {
        return TryBeginSession(tileEntity, player, null);
    }
    /// <summary>
    /// Checks run in a fixed order: another live user, already seated, missing transform, power,
    /// ammo, then camera availability. Denials that show a message return true, while a non-manual
    /// turret, missing transform or missing camera returns false. Player and turret state change
    /// only after every check passes.
    /// </summary>
    private static bool TryBeginSession(TileEntityPoweredRangedTrap tileEntity, EntityPlayerLocal player, XUiC_CameraWindow preview) {
        if (!IsManual(tileEntity) || player == null) {
            return false;
        }

        int currentUserEntityId = GetCurrentUserEntityId(tileEntity);
        if (currentUserEntityId != NoUser && currentUserEntityId != player.entityId
            && GameManager.Instance?.World?.GetEntity(currentUserEntityId) is EntityPlayer) {
            Audio.Manager.PlayInsidePlayerHead("ui_denied");
            GameManager.ShowTooltip(player, Localization.Get("ttMinigunInUse"));
            return true;
        }

        if (currentUserEntityId == player.entityId && manualTurretAttachedPlayerIds.Contains(player.entityId)) {
            return true;
        }

        if (tileEntity.BlockTransform == null) {
            return false;
        }

        if (!IsPowered(tileEntity)) {
            GameManager.ShowTooltip(player, Localization.Get("ttNotPowered"), string.Empty, "ui_denied");
            return true;
        }

        if (CountAmmo(tileEntity) <= 0) {
            Audio.Manager.PlayInsidePlayerHead("ui_denied");
            GameManager.ShowTooltip(player, Localization.Get("ttMinigunNoAmmoToUnload"));
            return true;
        }

        if (preview == null && !CanOpenDirectCamera(player)) {
            return false;
        }

        // A forced stop bypasses the 2-second throttle, so no overheat loop carries over into the
        // new session.
        StopKnownManualTurretLoops(player, force: true);
        GetController(tileEntity)?.StopOverheatLoop();
        manualTurretAttachedPlayerIds.Add(player.entityId);
        // The inventory reference and held index are saved before switching to the dummy slot;
        // RestorePlayerAfterManualTurret uses them to put the player back.
        player.saveInventory = player.inventory;
        player.saveHoldingItemIdxBeforeAttach = player.inventory.holdingItemIdx;
        player.inventory.SetHoldingItemIdxNoHolsterTime(player.inventory.DUMMY_SLOT_IDX);

        // Lock, user id and centred aim are set and marked modified before any camera opens, so
        // the view starts straight ahead.
        tileEntity.IsLocked = true;
        SetCurrentUserEntityId(tileEntity, player.entityId);
        SetActiveLocalTurret(tileEntity);
        tileEntity.CenteredPitch = 0f;
        tileEntity.CenteredYaw = 0f;
        tileEntity.SetModified();
        if (preview != null) {
            preview.OnPreviewClicked(preview, 0);
        } else {
            OpenDirectCamera(tileEntity, player);
        }
        return true;
    }
    /// <summary>
    /// The direct path needs a registered "powercamera" window; without one, the session is refused
    /// before any state changes.
    /// </summary>
    private static bool CanOpenDirectCamera(EntityPlayerLocal player) {
        var windowManager = player?.PlayerUI?.windowManager;
        return windowManager != null && windowManager.TryGetWindow("powercamera", out _);
    }

    /// <summary>
    /// Places the player one unit behind the block along its forward axis, adding Origin.position
    /// to the transform position. The tile entity is assigned to the camera group before the window
    /// opens.
    /// </summary>
    private static void OpenDirectCamera(TileEntityPoweredRangedTrap tileEntity, EntityPlayerLocal player) {
        var windowManager = player.PlayerUI.windowManager;
        XUiC_PowerCameraWindowGroup cameraGroup = (XUiC_PowerCameraWindowGroup)((XUiWindowGroup)windowManager.GetWindow("powercamera")).Controller;
        player.AimingGun = false;
        player.SetPosition(tileEntity.BlockTransform.position + (tileEntity.BlockTransform.forward * -1f) + Origin.position);
        player.SetRotation(tileEntity.BlockTransform.eulerAngles);
        XUiC_CameraWindow.hackyIsOpeningMaximizedWindow = true;
        XUiC_CameraWindow.lastWindowGroup = string.Empty;
        cameraGroup.TileEntity = tileEntity;
        cameraGroup.UseEdgeDetection = true;
        windowManager.Open("powercamera", true);
        player.PlayOneShot("motion_sensor_trigger");
    }

    /// <summary>
    /// The exiting user id is read before it is cleared, because the fallback branch needs it. With
    /// a local xui player, that player is restored, the active turret cleared and the windows
    /// optionally closed. Otherwise the recorded player, if it still exists, is restored.
    /// </summary>
    public static void EndSession(TileEntityPoweredRangedTrap tileEntity, XUi xui, bool closeWindows) {
        if (!IsManual(tileEntity)) {
            return;
        }

        GetController(tileEntity)?.StopOverheatLoop();
        int exitingUserEntityId = GetCurrentUserEntityId(tileEntity);
        SetCurrentUserEntityId(tileEntity, NoUser);
        tileEntity.IsLocked = false;
        tileEntity.CenteredPitch = 0f;
        tileEntity.CenteredYaw = 0f;
        tileEntity.SetModified();
        if (xui?.playerUI?.entityPlayer != null) {
            EntityPlayerLocal localPlayer = xui.playerUI.entityPlayer;
            RestorePlayerAfterManualTurret(localPlayer, forceSoundStop: true);
            SetActiveLocalTurret(null);
            if (closeWindows) {
                localPlayer.PlayerUI.windowManager.Close("powercamera");
                localPlayer.PlayerUI.windowManager.Close("powerrangedtrap");
            }
        } else if (exitingUserEntityId != NoUser && GameManager.Instance?.World?.GetEntity(exitingUserEntityId) is EntityPlayer exitingPlayer) {
            RestorePlayerAfterManualTurret(exitingPlayer, forceSoundStop: true);
        }
    }
    /// <summary>
    /// Ends the session through the local player's UI, as when the block is removed.
    /// </summary>
    public static void EndSession(TileEntityPoweredRangedTrap tileEntity) {
        EndSession(tileEntity, GameManager.Instance?.World?.GetPrimaryPlayer()?.PlayerUI?.xui, true);
    }
    /// <summary>
    /// Server-side release of the turret's session lock, whoever holds it, so a removed turret or a
    /// dead user leaves no lock behind.
    /// </summary>
    public static void ForceReleaseServerSessionLock(TileEntityPoweredRangedTrap tileEntity) {
        if (IsManual(tileEntity)) {
            LockManager.Instance.UnlockServer(tileEntity);
        }
    }
    /// <summary>
    /// Per-frame aiming and firing for the camera view; nothing happens without a UI player or a
    /// tile entity.
    /// </summary>
    public static void UpdateCamera(XUi xui, TileEntityPoweredRangedTrap tileEntity, AutoTurretController autoTurretController) {
        if (xui?.playerUI?.entityPlayer == null || tileEntity == null) {
            return;
        }

        DynamicProperties properties = tileEntity.blockValue.Block.Properties;
        // The property is clamped to 0.05–2, and the multiplier falls back to 0.5 when the
        // property is absent.
        float sensitivityMultiplier = properties.Values.ContainsKey("MountedAimSensitivityMultiplier")
            ? Mathf.Clamp(properties.GetFloat("MountedAimSensitivityMultiplier"), 0.05f, 2f)
            : 0.5f;
        Vector2 sensitivity = xui.playerUI.entityPlayer.MoveController.GetCameraInputSensitivity() * sensitivityMultiplier;
        bool gamepad = Platform.PlatformManager.NativePlatform.Input.CurrentInputStyle == Platform.PlayerInputManager.InputStyle.Gamepad;
        float inputX;
        float inputY;
        if (gamepad) {
            inputX = xui.playerUI.playerInput.Look.X;
            inputY = xui.playerUI.playerInput.Look.Y;
        } else {
            inputX = xui.playerUI.playerInput.GUIActions.Look.X;
            inputY = xui.playerUI.playerInput.GUIActions.Look.Y;
        }

        inputX *= sensitivity.x;
        bool invertLook = gamepad ? GamePrefs.GetBool(EnumGamePrefs.GamePadInvert) : GamePrefs.GetBool(EnumGamePrefs.MouseInvert);
        // Vertical input is negated unless the matching invert setting is on.
        inputY *= sensitivity.y * (invertLook ? 1f : -1f);
        // Each limit is half of its range, with a floor of 1 degree. For example, YawRange 90
        // gives ±45, and PitchRange 2 or less still gives 1.
        float yawLimit = Mathf.Max(1f, properties.GetFloat("YawRange") * 0.5f);
        float pitchLimit = Mathf.Max(1f, properties.GetFloat("PitchRange") * 0.5f);
        float pitchDownLimit = properties.Values.ContainsKey("MountedPitchDownLimit")
            ? properties.GetFloat("MountedPitchDownLimit")
            : 22.5f;
        float pitchUpLimit = properties.Values.ContainsKey("MountedPitchUpLimit")
            ? properties.GetFloat("MountedPitchUpLimit")
            : pitchLimit;

        // Pitch runs from -MountedPitchDownLimit (default 22.5) up to the smaller of half
        // PitchRange and MountedPitchUpLimit. For example, PitchRange 60 with an up limit of 20
        // caps upward pitch at 20.
        tileEntity.CenteredYaw = Mathf.Clamp(tileEntity.CenteredYaw + inputX, -yawLimit, yawLimit);
        tileEntity.CenteredPitch = Mathf.Clamp(
            tileEntity.CenteredPitch + inputY,
            -pitchDownLimit,
            Mathf.Min(pitchLimit, pitchUpLimit));

        // Fire state is sent every frame: held while either Submit or Primary is pressed.
        if (autoTurretController != null) {
            PlayerActionsLocal playerActions = xui.playerUI.playerInput;
            PlayerActionsGUI guiActions = playerActions.GUIActions;
            autoTurretController.FireController.PlayerFire(guiActions.Submit.IsPressed || playerActions.Primary.IsPressed);
        }

        // Only frames with input mark the tile entity modified.
        if (inputX != 0f || inputY != 0f) {
            tileEntity.SetModified();
        }
    }

    /// <summary>
    /// A drop below the displayed count while someone uses the turret counts as a shot. If the last
    /// shot event is more than 0.012 s old, a silent full shot is handled; otherwise only a
    /// notification is sent. The display always takes the new count afterwards, so an increase
    /// never counts as a shot.
    /// </summary>
    public static void UpdateAmmoState(TileEntityPoweredRangedTrap tileEntity) {
        ManualTurretController controller = GetController(tileEntity);
        if (controller == null) {
            return;
        }

        int currentAmmo = CountAmmo(tileEntity);
        if (controller.CurrentDisplayAmmo > currentAmmo
            && GetCurrentUserEntityId(tileEntity) != NoUser) {
            if (Time.time > controller.LastShotEventTime + 0.012f) {
                controller.HandleShotFired(playSound: false);
            } else {
                controller.NotifyShot();
            }
        }

        controller.CurrentDisplayAmmo = currentAmmo;
    }

    /// <summary>
    /// For ammo changes that are not shots, so the next UpdateAmmoState does not see a drop.
    /// </summary>
    public static void SyncAmmoDisplayWithoutShot(TileEntityPoweredRangedTrap tileEntity) {
        ManualTurretController controller = GetController(tileEntity);
        if (controller != null) {
            controller.CurrentDisplayAmmo = CountAmmo(tileEntity);
        }
    }

    /// <summary>
    /// Pins a third-person user to the turret platform in a crouch.
    /// </summary>
    public static void UpdatePlayerPose(TileEntityPoweredRangedTrap tileEntity) {
        ManualTurretController controller = GetController(tileEntity);
        if (controller?.PlayerPlatform == null) {
            return;
        }

        int currentUserEntityId = GetCurrentUserEntityId(tileEntity);
        if (currentUserEntityId == NoUser) {
            return;
        }

        if (!(GameManager.Instance?.World?.GetEntity(currentUserEntityId) is EntityPlayer player)) {
            return;
        }

        if (player is EntityPlayerLocal localPlayer && localPlayer.bFirstPersonView) {
            return;
        }

        if (player.emodel == null) {
            return;
        }

        // Without an IKController on the model, the animator coroutine starts instead and this
        // frame's pose is skipped.
        if (player.emodel.GetComponentInChildren<IKController>() == null) {
            player.StartCoroutine(ChangeAnimator(player, controller));
            return;
        }

        player.SetPosition(controller.PlayerPlatform.position + Origin.position);
        // Layer 4 weight follows pitch: -45 gives 1, -22.5 gives 0.5, 0 gives 0.
        player.emodel.avatarController.anim.SetLayerWeight(4, tileEntity.CenteredPitch / -45f);
        player.emodel.avatarController.anim.SetBool("IsCrouching", true);
    }
    /// <summary>
    /// Reapplies IK targets every frame while the player is alive and has the animator buff; the
    /// targets are created once per controller on first need.
    /// </summary>
    public static IEnumerator ChangeAnimator(EntityPlayer player, ManualTurretController controller) {
        if (player is EntityPlayerLocal local && local.bFirstPersonView) {
            yield break;
        }

        while (player != null && player.IsAlive() && player.Buffs.HasBuff(AnimatorBuff)) {
            if (controller.IkTargets == null) {
                controller.IkTargets = CreateIkTargets(controller);
            }
            player.SetIKTargets(controller.IkTargets);
            yield return null;
        }

        // The cast to object compares the plain C# reference, bypassing Unity's overloaded null
        // check, so targets are removed even if Unity reports the object destroyed.
        if ((object)player != null) {
            player.RemoveIKTargets();
        }

        if (player != null && player.IsDead()) {
            player.SetDead();
        }
    }

    /// <summary>
    /// Searches the 3×3 chunks around the player's block position and returns the first manual
    /// turret recording this player as user. Unloaded chunks are skipped, and a turret farther out
    /// is not found.
    /// </summary>
    public static TileEntityPoweredRangedTrap FindManualTurretUsedBy(EntityPlayer player) {
        World world = player?.world;
        if (world == null) {
            return null;
        }

        Vector3i origin = player.GetBlockPosition();
        int chunkX = World.toChunkXZ(origin.x);
        int chunkZ = World.toChunkXZ(origin.z);
        for (int zOffset = -1; zOffset <= 1; zOffset++) {
            for (int xOffset = -1; xOffset <= 1; xOffset++) {
                if (!(world.GetChunkSync(chunkX + xOffset, chunkZ + zOffset) is Chunk chunk)) {
                    continue;
                }

                DictionaryList<Vector3i, TileEntity> tileEntities = chunk.GetTileEntities();
                for (int i = 0; i < tileEntities.list.Count; i++) {
                    if (tileEntities.list[i] is TileEntityPoweredRangedTrap manual
                        && IsManual(manual)
                        && GetCurrentUserEntityId(manual) == player.entityId) {
                        return manual;
                    }
                }
            }
        }

        return null;
    }
    /// <summary>
    /// Reconciles a player's seated state with the world.
    /// </summary>
    public static void UpdatePlayerAttachment(EntityPlayer player) {
        if (player == null) {
            return;
        }

        // A dead player, or one with no turret found nearby, is restored; a local player also has
        // the active turret cleared.
        TileEntityPoweredRangedTrap used = player.IsAlive() ? FindManualTurretUsedBy(player) : null;
        if (used == null) {
            RestorePlayerAfterManualTurret(player, forceSoundStop: false);
            if (player is EntityPlayerLocal) {
                SetActiveLocalTurret(null);
            }
            return;
        }

        // Within 5 seconds of the player's creation, a found session is ended with windows closed
        // instead of being resumed, and its lock is force-released.
        if (Time.timeSinceLevelLoad < player.CreationTimeSinceLevelLoad + 5f) {
            player.Buffs.RemoveBuff(AnimatorBuff, -1, true);
            EndSession(used, (player as EntityPlayerLocal)?.PlayerUI.xui, true);
            ForceReleaseServerSessionLock(used);
            return;
        }

        ManualTurretController controller = GetController(used);
        if (controller?.PlayerPlatform == null) {
            return;
        }

        // Otherwise attachment is re-asserted on every call: attached set, buff and platform
        // rotation, plus turret, hidden model and cursor override for the local player.
        manualTurretAttachedPlayerIds.Add(player.entityId);
        player.Buffs.AddBuff(AnimatorBuff, -1, true);
        player.SetRotation(controller.PlayerPlatform.eulerAngles);

        if (player is EntityPlayerLocal localPlayer) {
            SetActiveLocalTurret(used);
            HideLocalPlayerModelIfConfigured(used, localPlayer);
            GameManager.Instance.SetCursorEnabledOverride(true, false);
        }
    }

    /// <summary>
    /// Brackets the code that fires this turret, so damage code can ask who is firing;
    /// EndManualFireScope clears it only for the same turret.
    /// </summary>
    public static void BeginManualFireScope(TileEntityPoweredRangedTrap tileEntity) {
        if (IsManual(tileEntity)) {
            firingManualTurret = tileEntity;
        }
    }

    public static void EndManualFireScope(TileEntityPoweredRangedTrap tileEntity) {
        if (ReferenceEquals(firingManualTurret, tileEntity)) {
            firingManualTurret = null;
        }
    }

    /// <summary>
    /// False unless a manual turret is in scope and its user id resolves to a player.
    /// </summary>
    public static bool TryGetCurrentManualFireUser(out int userEntityId) {
        userEntityId = NoUser;
        if (!IsManual(firingManualTurret)) {
            return false;
        }

        userEntityId = GetCurrentUserEntityId(firingManualTurret);
        return userEntityId != NoUser && IsValidPlayerEntityId(userEntityId);
    }
    /// <summary>
    /// Null or non-manual input clears the active turret.
    /// </summary>
    public static void SetActiveLocalTurret(TileEntityPoweredRangedTrap tileEntity) {
        activeLocalTurret = IsManual(tileEntity) ? tileEntity : null;
        ManualTurretHudOverlay.SetActiveTurret(activeLocalTurret);
    }
    /// <summary>
    /// Does nothing unless the player shows some sign of being seated: the buff, the attached set
    /// or the active local turret.
    /// </summary>
    public static void RestorePlayerAfterManualTurret(EntityPlayer player, bool forceSoundStop) {
        if (player == null) {
            return;
        }

        if (!player.Buffs.HasBuff(AnimatorBuff)
            && !manualTurretAttachedPlayerIds.Contains(player.entityId)
            && !IsActiveLocalManualTurretPlayer(player)) {
            return;
        }

        // Loop stops are throttled unless forceSoundStop is true.
        StopKnownManualTurretLoops(player, forceSoundStop);
        player.Buffs.RemoveBuff(AnimatorBuff, -1, true);
        manualTurretAttachedPlayerIds.Remove(player.entityId);

        // With a saved inventory, Detach is called. Otherwise a player still on the dummy slot
        // returns to the saved index, falling back to 0 when that index is out of range or is the
        // dummy slot itself.
        if (player.saveInventory != null) {
            player.Detach();
        } else if (player.inventory != null && player.inventory.holdingItemIdx == player.inventory.DUMMY_SLOT_IDX) {
            int restoreIndex = player.saveHoldingItemIdxBeforeAttach;
            if (restoreIndex < 0 || restoreIndex >= player.inventory.GetSlotCount()
                || restoreIndex == player.inventory.DUMMY_SLOT_IDX) {
                restoreIndex = 0;
            }
            player.inventory.SetHoldingItemIdxNoHolsterTime(restoreIndex);
            player.inventory.CallOnToolbeltChangedInternal();
        }

        // Local-only view state: aim off, preferred camera, model shown and cursor override
        // released.
        if (player is EntityPlayerLocal localPlayer) {
            localPlayer.AimingGun = false;
            localPlayer.SwitchToPreferredCameraMode(true);
            RestoreLocalPlayerModel(localPlayer);
            GameManager.Instance.SetCursorEnabledOverride(false, false);
        }
    }

    private static bool IsActiveLocalManualTurretPlayer(EntityPlayer player) {
        return player is EntityPlayerLocal
            && IsManual(activeLocalTurret)
            && (GetCurrentUserEntityId(activeLocalTurret) == player.entityId
                || manualTurretAttachedPlayerIds.Contains(player.entityId));
    }

    /// <summary>
    /// The model is hidden unless HideLocalPlayerModel is present and false; an absent property
    /// means hide.
    /// </summary>
    private static void HideLocalPlayerModelIfConfigured(TileEntityPoweredRangedTrap tileEntity, EntityPlayerLocal player) {
        if (tileEntity?.blockValue.Block?.Properties == null || player == null) {
            return;
        }

        DynamicProperties properties = tileEntity.blockValue.Block.Properties;
        if (properties.Values.ContainsKey("HideLocalPlayerModel") && !properties.GetBool("HideLocalPlayerModel")) {
            return;
        }

        player.ShowHoldingItemLayer(false);
        player.HolsterWeapon(true);
        if (player.emodel != null) {
            player.emodel.SetVisible(false, true);
        }
    }

    private static void RestoreLocalPlayerModel(EntityPlayerLocal player) {
        if (player == null) {
            return;
        }

        player.ShowHoldingItemLayer(true);
        player.HolsterWeapon(false);
        // Spectators stay invisible.
        if (player.emodel != null && !player.isSpectator) {
            player.emodel.SetVisible(true, true);
        }
    }
    /// <summary>
    /// Builds two targets, right hand then left, bound to the "ik_right_hand" and "ik_left_hand"
    /// children of the controller with zero offsets.
    /// </summary>
    private static List<IKController.Target> CreateIkTargets(ManualTurretController controller) {
        List<IKController.Target> targets = new List<IKController.Target>(2);
        IKController.Target rightHand = new IKController.Target {
            avatarGoal = AvatarIKGoal.RightHand,
            transform = GameUtils.FindDeepChild(controller.transform, "ik_right_hand"),
            position = Vector3.zero,
            rotation = Vector3.zero
        };
        IKController.Target leftHand = new IKController.Target {
            avatarGoal = AvatarIKGoal.LeftHand,
            transform = GameUtils.FindDeepChild(controller.transform, "ik_left_hand"),
            position = Vector3.zero,
            rotation = Vector3.zero
        };
        targets.Add(rightHand);
        targets.Add(leftHand);
        return targets;
    }
}
