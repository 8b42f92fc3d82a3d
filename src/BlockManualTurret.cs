/*
 * Defines a turret block that a player aims and fires by hand, keeping its ammunition in the
 * block's tile entity. When the block's model activates, it attaches a manual controller and
 * connects the model's fire, yaw, pitch, cone and laser parts to a stock auto-turret controller.
 * It then binds the manual controller to the tile entity. Interaction on any part of the
 * multi-block is redirected to its parent block. From there, commands either ask
 * ManualTurretRuntime for a session lock or move supported 5.56 and 7.62 rounds between the
 * player's inventory and the turret's item slots. Removing the block ends any session and releases
 * its lock before the base removal runs.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class BlockManualTurret : BlockRanged
{
    private const string UseMinigunCommand = "useminigun";
    public const string LoadAmmoCommand = "loadammo";
    public const string LoadAmmo556Command = "loadammo556";
    public const string LoadAmmo762Command = "loadammo762";
    private const string LegacyOptionsCommand = "options";
    private const string UnloadAmmoCommand = "unloadammo";
    private const string TakeCommand = "take";
    private const string Ammo556M193 = "ammo556M193";
    private const string Ammo762Ball = "ammo762mmBulletBall";
    private const string Ammo762Hp = "ammo762mmBulletHP";
    private const string Ammo762Ap = "ammo762mmBulletAP";
    /// <summary>
    /// Bit flags combined by GetAvailableAmmoChoices: 1 means 5.56 is in the inventory, 2 means
    /// 7.62 is, and 3 means both are.
    /// </summary>
    private const int AmmoChoice556 = 1 << 0;
    private const int AmmoChoice762 = 1 << 1;

    /// <summary>
    /// One array is reused for every call to GetBlockActivationCommands, which rewrites the enabled
    /// flags in place. Index order matters: 0 use, 1 load, 2 unload, 3 take.
    /// </summary>
    private readonly BlockActivationCommand[] manualCommands =
    {
        new BlockActivationCommand(UseMinigunCommand, "electric_switch", true),
        new BlockActivationCommand(LoadAmmoCommand, "tool", true),
        new BlockActivationCommand(UnloadAmmoCommand, "hand", false),
        new BlockActivationCommand(TakeCommand, "hand", false)
    };

    public BlockManualTurret()
    {
        HasTileEntity = true;
    }

    public override void OnBlockEntityTransformBeforeActivated(WorldBase world, Vector3i blockPos, BlockValue blockValue, BlockEntityData ebcd)
    {
        // Without a model transform there is nothing to wire, so only the base behaviour runs.
        if (ebcd?.transform == null)
        {
            base.OnBlockEntityTransformBeforeActivated(world, blockPos, blockValue, ebcd);
            return;
        }

        GameObject root = ebcd.transform.gameObject;
        // The manual controller is added before the required transforms are checked, so it exists
        // even when the wiring below is skipped.
        root.GetOrAddComponent<ManualTurretController>();

        Transform fireRoot = GameUtils.FindDeepChild(ebcd.transform, "FireController");
        Transform yawRoot = GameUtils.FindDeepChild(ebcd.transform, "Rotate");
        Transform pitchRoot = GameUtils.FindDeepChild(ebcd.transform, "Pitch");
        // If any of the three parts is missing, the auto-turret components are never attached. The
        // block then activates with only the manual controller.
        if (fireRoot == null || yawRoot == null || pitchRoot == null)
        {
            Log.Warning($"[MountedMinigun] Missing required turret transforms at {blockPos}. Fire={fireRoot != null}, Rotate={yawRoot != null}, Pitch={pitchRoot != null}");
            base.OnBlockEntityTransformBeforeActivated(world, blockPos, blockValue, ebcd);
            return;
        }

        AutoTurretFireController fire = fireRoot.gameObject.GetOrAddComponent<AutoTurretFireController>();
        AutoTurretYawLerp yaw = yawRoot.gameObject.GetOrAddComponent<AutoTurretYawLerp>();
        AutoTurretPitchLerp pitch = pitchRoot.gameObject.GetOrAddComponent<AutoTurretPitchLerp>();
        AutoTurretController controller = root.GetOrAddComponent<AutoTurretController>();

        fire.Muzzle = GameUtils.FindDeepChild(ebcd.transform, "Muzzle");

        controller.FireController = fire;
        controller.YawController = yaw;
        controller.PitchController = pitch;
        controller.Cone = fireRoot.Find("Cone");
        controller.Laser = fireRoot.Find("Laser");
        // The base call comes last, so it sees a controller that is already wired.
        base.OnBlockEntityTransformBeforeActivated(world, blockPos, blockValue, ebcd);
    }

    public override void OnBlockEntityTransformAfterActivated(WorldBase world, Vector3i blockPos, BlockValue blockValue, BlockEntityData ebcd)
    {
        // The base activation runs first. Binding then happens only when the tile entity is a
        // powered ranged trap, while CacheTransforms runs in every case.
        base.OnBlockEntityTransformAfterActivated(world, blockPos, blockValue, ebcd);

        if (ebcd?.transform == null)
        {
            return;
        }

        var controller = ebcd.transform.gameObject.GetOrAddComponent<ManualTurretController>();
        if (world.GetTileEntity(blockPos) is TileEntityPoweredRangedTrap tileEntity)
        {
            controller.Bind(tileEntity);
        }
        controller.CacheTransforms();
    }

    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase world, BlockValue blockValue, Vector3i blockPos, EntityAlive entityFocusing)
    {
        // A child cell of a multi-block has no tile entity of its own, so the call recurses once
        // with the parent's position and value.
        if (blockValue.ischild)
        {
            Vector3i parentPos = blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue);
            BlockValue parentValue = world.GetBlock(parentPos);
            return GetBlockActivationCommands(world, parentValue, parentPos, entityFocusing);
        }

        PersistentPlayerData persistentPlayerData = world.GetGameManager().GetPersistentLocalPlayer();
        bool canInteract = world.CanPlaceBlockAt(blockPos, persistentPlayerData);
        // Take is offered only on a block inside the local player's own land claim, and only when
        // TakeDelay is positive.
        bool canTake = world.IsMyLandProtectedBlock(blockPos, persistentPlayerData) && TakeDelay > 0f;
        // CountAmmo receives null when the tile entity is of another type; unload is offered only
        // when it reports at least one round.
        bool hasAmmo = ManualTurretRuntime.CountAmmo(world.GetTileEntity(blockPos) as TileEntityPoweredRangedTrap) > 0;

        manualCommands[0].enabled = canInteract;
        manualCommands[1].enabled = canInteract;
        // For example, with placing rights and zero rounds loaded, use and load are enabled but
        // unload is not.
        manualCommands[2].enabled = canInteract & hasAmmo;
        manualCommands[3].enabled = canTake;
        return manualCommands;
    }

    public override bool OnBlockActivated(WorldBase world, Vector3i blockPos, BlockValue blockValue, EntityPlayerLocal player)
    {
        if (blockValue.ischild)
        {
            Vector3i parentPos = blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue);
            BlockValue parentValue = world.GetBlock(parentPos);
            return OnBlockActivated(world, parentPos, parentValue, player);
        }

        // Plain activation needs a player and placing rights at this position. Otherwise no
        // session is requested.
        if (player == null || !world.CanPlaceBlockAt(blockPos, world.GetGameManager().GetPersistentLocalPlayer()))
        {
            return false;
        }

        if (!(world.GetTileEntity(blockPos) is TileEntityPoweredRangedTrap tileEntity))
        {
            return false;
        }

        // Aiming is cleared before the session request, so the player is not left in aim mode when
        // control passes to the turret.
        player.AimingGun = false;

        // The result of the lock request becomes the activation result.
        return ManualTurretRuntime.RequestSessionLock(tileEntity, player);
    }

    public override bool OnBlockActivated(string commandName, WorldBase world, Vector3i blockPos, BlockValue blockValue, EntityPlayerLocal player)
    {
        if (blockValue.ischild)
        {
            Vector3i parentPos = blockValue.Block.multiBlockPos.GetParentPos(blockPos, blockValue);
            BlockValue parentValue = world.GetBlock(parentPos);
            return OnBlockActivated(commandName, world, parentPos, parentValue, player);
        }

        if (!(world.GetTileEntity(blockPos) is TileEntityPoweredRangedTrap tileEntity))
        {
            return false;
        }

        // Each branch below returns true once it has handled its command, even when nothing was
        // moved. Only the take command on a block outside the player's claim, and an unknown
        // command, return false.
        if (commandName == UseMinigunCommand)
        {
            return ManualTurretRuntime.RequestSessionLock(tileEntity, player);
        }

        if (commandName == UnloadAmmoCommand)
        {
            UnloadAmmoToPlayer(tileEntity, player, true);
            return true;
        }

        if (commandName == TakeCommand)
        {
            if (!world.IsMyLandProtectedBlock(blockPos, world.GetGameManager().GetPersistentLocalPlayer()))
            {
                return false;
            }

            // The unload tooltip appears during take only when rounds were actually present, so
            // picking up an empty turret shows no "nothing to unload" message.
            UnloadAmmoToPlayer(tileEntity, player, ManualTurretRuntime.CountAmmo(tileEntity) > 0);
            // Ammo is given back to the player before the timed pickup starts.
            takeItemWithTimer(blockPos, blockValue, player, TakeDelay);
            return true;
        }

        if (commandName == LoadAmmo556Command)
        {
            LoadAmmoFromPlayer(tileEntity, player, AmmoLoadFilter.M193);
            return true;
        }

        if (commandName == LoadAmmo762Command)
        {
            LoadAmmoFromPlayer(tileEntity, player, AmmoLoadFilter.Ammo762);
            return true;
        }

        // The generic load and legacy options commands refuse to guess when the inventory holds
        // both calibres. They show a tooltip asking the player to choose, and load nothing.
        if (commandName == LoadAmmoCommand || commandName == LegacyOptionsCommand)
        {
            if (HasBothSupportedAmmo(player))
            {
                GameManager.ShowTooltip(player, Localization.Get("ttMinigunChooseAmmoType"), string.Empty, "ui_denied");
                Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
                return true;
            }

            LoadAmmoFromPlayer(tileEntity, player, AmmoLoadFilter.Any);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Moves matching rounds from the player's inventory into the turret's slots and returns the
    /// number of rounds moved, or 0 on any refusal.
    /// </summary>
    private static int LoadAmmoFromPlayer(TileEntityPoweredRangedTrap tileEntity, EntityPlayerLocal player, AmmoLoadFilter requiredAmmoFilter = AmmoLoadFilter.Any)
    {
        if (!ManualTurretRuntime.IsManual(tileEntity) || player == null)
        {
            return 0;
        }

        int activeUser = ManualTurretRuntime.GetCurrentUserEntityId(tileEntity);
        // Because && binds tighter than ||, loading is refused either when a different,
        // still-existing player holds the session, or whenever the tile entity is locked,
        // regardless of who is using it.
        if (activeUser != ManualTurretRuntime.NoUser
            && activeUser != player.entityId
            && GameManager.Instance?.World?.GetEntity(activeUser) is EntityPlayer
            || tileEntity.IsLocked)
        {
            GameManager.ShowTooltip(player, Localization.Get("ttMinigunInUse"), string.Empty, "ui_denied");
            Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
            return 0;
        }

        XUiM_PlayerInventory inventory = player.PlayerUI?.xui?.PlayerInventory;
        ItemStack[] ammoSlots = tileEntity.ItemSlots;
        if (inventory == null || ammoSlots == null || ammoSlots.Length == 0)
        {
            return 0;
        }

        bool foundMatchingAmmo = false;
        int loaded = 0;
        List<ItemStack> playerStacks = inventory.GetAllItemStacks();
        for (int i = 0; i < playerStacks.Count; i++)
        {
            ItemStack stack = playerStacks[i];
            // Each inventory stack is checked twice: first for being supported minigun ammo at
            // all, then against the chosen filter.
            if (stack == null || stack.IsEmpty() || stack.count <= 0 || !IsSupportedMinigunAmmo(stack) || !MatchesAmmoFilter(stack, requiredAmmoFilter))
            {
                continue;
            }

            // This flag records that some matching stack was found, even if none of it fit. It
            // decides between the "slots full" and "no ammo" tooltips.
            foundMatchingAmmo = true;
            // Stacking a clone into the turret leaves the player's stack untouched, so only the
            // amount actually accepted is removed from the inventory.
            ItemStack working = stack.Clone();
            int workingCount = working.count;
            tileEntity.TryStackItem(working);
            // Example: a stack of 300 rounds where the turret accepts 250 leaves working.count at
            // 50, so moved is 250.
            int moved = workingCount - working.count;
            if (moved <= 0)
            {
                continue;
            }

            inventory.RemoveItem(new ItemStack(stack.itemValue.Clone(), moved));
            loaded += moved;

            // Rounds left over mean the turret's slots are full, so the remaining stacks are not
            // tried.
            if (working.count > 0)
            {
                break;
            }
        }

        if (loaded <= 0)
        {
            // The denied sound plays only when no matching ammo was found, not when the slots were
            // full.
            GameManager.ShowTooltip(player, Localization.Get(foundMatchingAmmo ? "ttMinigunAmmoSlotsFull" : "ttMinigunNoAmmoToLoad"), string.Empty, "ui_denied");
            if (!foundMatchingAmmo)
            {
                Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
            }
            return 0;
        }

        // The slots are marked to be sent and modified, and the ammo display is refreshed, only
        // after at least one round has moved.
        tileEntity.SetSendSlots();
        tileEntity.SetModified();
        ManualTurretRuntime.SyncAmmoDisplayWithoutShot(tileEntity);
        Audio.Manager.PlayInsidePlayerHead("smg_mag_in", -1, 0f, false, false);
        GameManager.ShowTooltip(player, string.Format(Localization.Get("ttMinigunAmmoLoaded"), loaded));
        return loaded;
    }

    public static bool HasBothSupportedAmmo(EntityPlayerLocal player)
    {
        return GetAvailableAmmoChoices(player) == (AmmoChoice556 | AmmoChoice762);
    }

    /// <summary>
    /// Returns a bitmask of the calibres present in the inventory. Example: an M193 stack and an AP
    /// stack give 1 | 2 = 3. A missing inventory gives 0.
    /// </summary>
    private static int GetAvailableAmmoChoices(EntityPlayerLocal player)
    {
        XUiM_PlayerInventory inventory = player?.PlayerUI?.xui?.PlayerInventory;
        if (inventory == null)
        {
            return 0;
        }

        int choices = 0;
        List<ItemStack> playerStacks = inventory.GetAllItemStacks();
        for (int i = 0; i < playerStacks.Count; i++)
        {
            ItemStack stack = playerStacks[i];
            if (stack == null || stack.IsEmpty() || stack.count <= 0)
            {
                continue;
            }

            if (IsAmmoItem(stack, Ammo556M193))
            {
                choices |= AmmoChoice556;
            }
            else if (Is762MinigunAmmo(stack))
            {
                choices |= AmmoChoice762;
            }

            // Once both bits are set, scanning further cannot change the result.
            if (choices == (AmmoChoice556 | AmmoChoice762))
            {
                break;
            }
        }

        return choices;
    }

    private static bool IsAmmoItem(ItemStack stack, string itemName)
    {
        // Match is by exact item class name. A null stack, item value or item class yields false.
        return stack?.itemValue?.ItemClass != null && stack.itemValue.ItemClass.GetItemName() == itemName;
    }

    private static bool MatchesAmmoFilter(ItemStack stack, AmmoLoadFilter filter)
    {
        switch (filter)
        {
            case AmmoLoadFilter.M193:
                return IsAmmoItem(stack, Ammo556M193);
            case AmmoLoadFilter.Ammo762:
                return Is762MinigunAmmo(stack);
            // Any, and any other value, accepts both calibres.
            default:
                return IsSupportedMinigunAmmo(stack);
        }
    }

    private static bool Is762MinigunAmmo(ItemStack stack)
    {
        return IsAmmoItem(stack, Ammo762Ball) || IsAmmoItem(stack, Ammo762Hp) || IsAmmoItem(stack, Ammo762Ap);
    }

    private static bool IsSupportedMinigunAmmo(ItemStack stack)
    {
        return IsAmmoItem(stack, Ammo556M193) || Is762MinigunAmmo(stack);
    }

    /// <summary>
    /// Returns every loaded round to the player and empties the slots. Returns the number of rounds
    /// returned, or 0 when refused or when nothing was loaded.
    /// </summary>
    private static int UnloadAmmoToPlayer(TileEntityPoweredRangedTrap tileEntity, EntityPlayerLocal player, bool showTooltip)
    {
        if (!ManualTurretRuntime.IsManual(tileEntity) || player == null)
        {
            return 0;
        }

        int activeUser = ManualTurretRuntime.GetCurrentUserEntityId(tileEntity);
        // Unlike loading, a locked tile entity does not block unloading; only another existing
        // player holding the session does.
        if (activeUser != ManualTurretRuntime.NoUser && activeUser != player.entityId && GameManager.Instance?.World?.GetEntity(activeUser) is EntityPlayer)
        {
            GameManager.ShowTooltip(player, Localization.Get("ttCantPickupInUse"), string.Empty, "ui_denied");
            Audio.Manager.PlayInsidePlayerHead("ui_denied", -1, 0f, false, false);
            return 0;
        }

        ItemStack[] ammoSlots = tileEntity.ItemSlots;
        if (ammoSlots == null || ammoSlots.Length == 0)
        {
            return 0;
        }

        int unloaded = 0;
        for (int i = 0; i < ammoSlots.Length; i++)
        {
            ItemStack stack = ammoSlots[i];
            if (stack.IsEmpty() || stack.count <= 0)
            {
                continue;
            }

            unloaded += stack.count;
            // Each slot's stack is counted and handed back as a clone. The slots are then replaced
            // all together below, not one by one.
            ReturnStackToPlayerOrDrop(player, stack.Clone());
        }

        if (unloaded <= 0)
        {
            if (showTooltip)
            {
                GameManager.ShowTooltip(player, Localization.Get("ttMinigunNoAmmoToUnload"), string.Empty, "ui_denied");
            }
            return 0;
        }

        // A fresh array of the same length replaces the old one, so the slot count is kept while
        // every slot is emptied.
        tileEntity.ItemSlots = ItemStack.CreateArray(ammoSlots.Length);
        tileEntity.SetSendSlots();
        // Unloading also clears the tile entity's lock.
        tileEntity.IsLocked = false;
        tileEntity.SetModified();
        ManualTurretRuntime.SyncAmmoDisplayWithoutShot(tileEntity);

        if (showTooltip)
        {
            GameManager.ShowTooltip(player, string.Format(Localization.Get("ttMinigunAmmoUnloaded"), unloaded));
        }

        return unloaded;
    }

    /// <summary>
    /// With no inventory UI, the whole stack is dropped through the server at the player's drop
    /// position.
    /// </summary>
    private static void ReturnStackToPlayerOrDrop(EntityPlayerLocal player, ItemStack stack)
    {
        XUiM_PlayerInventory inventory = player.PlayerUI?.xui?.PlayerInventory;
        if (inventory == null)
        {
            GameManager.Instance.ItemDropServer(stack, player.GetDropPosition(), Vector3.zero, player.entityId);
            return;
        }

        ItemStack workingStack = stack.Clone();
        inventory.AddItem(workingStack);
        // Whatever remains in workingStack after AddItem is treated as not having fit, and is
        // dropped from the inventory.
        if (!workingStack.IsEmpty() && workingStack.count > 0)
        {
            inventory.DropItem(workingStack);
        }
    }

    private enum AmmoLoadFilter
    {
        Any,
        M193,
        Ammo762
    }

    public override void OnBlockRemoved(WorldBase world, Chunk chunk, Vector3i blockPos, BlockValue blockValue)
    {
        // The tile entity is looked up through the chunk with block-local coordinates. The session
        // end, access flag and server lock release all happen before the base removal, while the
        // tile entity is still reachable.
        if (chunk?.GetTileEntity(World.toBlock(blockPos)) is TileEntityPoweredRangedTrap tileEntity)
        {
            ManualTurretRuntime.EndSession(tileEntity);
            tileEntity.SetUserAccessing(false);
            ManualTurretRuntime.ForceReleaseServerSessionLock(tileEntity);
        }

        base.OnBlockRemoved(world, chunk, blockPos, blockValue);
    }

    public override void OnBlockValueChanged(WorldBase world, Chunk chunk, Vector3i blockPos, BlockValue oldBlockValue, BlockValue newBlockValue)
    {
        // Blocks configured with RequiredPower 0 always have meta bit 2 set. Writing back only
        // when the value differs means a block that already has the bit is not sent again.
        if (Properties.GetInt("RequiredPower") == 0)
        {
            var fixedMeta = (byte)((newBlockValue.meta & ~2) | 2);
            if (newBlockValue.meta != fixedMeta)
            {
                newBlockValue.meta = fixedMeta;
                world.SetBlockRPC(blockPos, newBlockValue);
            }
        }

        base.OnBlockValueChanged(world, chunk, blockPos, oldBlockValue, newBlockValue);
    }
}
