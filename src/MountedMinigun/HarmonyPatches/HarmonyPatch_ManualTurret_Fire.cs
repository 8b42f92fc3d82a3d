/*
 * Harmony patches that take over parts of the game's ranged-trap turret code when
 * ManualTurretRuntime marks a turret as manual; most of them return early and leave vanilla
 * behaviour in place for other turrets. The radial patch swaps the block menu for a second
 * ammo-choice menu and forwards the pick to the block as a command string. The camera-window
 * patches build a first-person shell instead of the render-texture preview, place the player's
 * first-person camera on the turret's camera child every frame, and end the session when the
 * window closes. The fire patches gate firing on power, damage, cooldown and ammo, and temporarily
 * turn the muzzle cone toward a zero point ahead of the camera. They then detect a shot by
 * comparing ammo counts before and after Fire, and the Finalizer undoes the cone rotation and
 * closes the fire scope even when Fire throws.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace MountedMinigun.HarmonyPatches
{
    [HarmonyPatch]
    internal static class ManualTurretAmmoRadialPatches
    {
        /// <summary>
        /// These values become the CommandIndex of the two ammo-choice entries and are mapped back
        /// to command strings in HandleAmmoChoice, so they must stay distinct.
        /// </summary>
        private const int CommandLoad556 = 0;
        private const int CommandLoad762 = 1;

        [HarmonyPatch(typeof(XUiC_Radial), "Update")]
        [HarmonyPrefix]
        private static bool XUiC_Radial_Update_Prefix(XUiC_Radial __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            var blockContext = __instance.context as XUiC_Radial.RadialContextBlock;
            if (blockContext != null)
            {
                // Interception needs all three conditions: a manual turret block, a focusing
                // entity for which HasBothSupportedAmmo is true, and Activate still held.
                // Otherwise the radial runs unchanged.
                if (!IsMainMinigunLoadMenu(__instance, blockContext) || !IsActivateHeld(__instance))
                {
                    return true;
                }

                // A left click on the enabled "loadammo" entry rebuilds the same radial as the
                // ammo submenu. Skipping vanilla Update this frame keeps the click from also being
                // handled there.
                if (Input.GetMouseButtonDown(0) && TryGetSelectedCommand(__instance, out int selectedCommandIndex) && IsManualLoadAmmoCommand(blockContext, selectedCommandIndex))
                {
                    OpenAmmoChoiceRadial(__instance, blockContext);
                    return false;
                }

                return true;
            }

            var ammoContext = __instance.context as AmmoChoiceContext;
            if (ammoContext != null)
            {
                // A right click inside the ammo submenu rebuilds the main block menu from the
                // saved parent context instead of letting vanilla process the click.
                if (Input.GetMouseButtonDown(1))
                {
                    RestoreMainRadial(__instance, ammoContext.Parent);
                    return false;
                }

                return true;
            }

            return true;
        }

        private static bool IsMainMinigunLoadMenu(XUiC_Radial radial, XUiC_Radial.RadialContextBlock blockContext)
        {
            if (radial == null || blockContext == null || blockContext.EntityFocusing == null)
            {
                return false;
            }

            var blockValue = blockContext.BlockValue;
            if (!(blockValue.Block is BlockManualTurret))
            {
                return false;
            }

            return BlockManualTurret.HasBothSupportedAmmo(blockContext.EntityFocusing);
        }

        private static bool IsActivateHeld(XUiC_Radial radial)
        {
            var input = radial?.xui?.playerUI?.playerInput;
            // Either the regular or the permanent Activate binding counts as held.
            return input != null && (input.Activate.IsPressed || input.PermanentActions.Activate.IsPressed);
        }

        private static bool TryGetSelectedCommand(XUiC_Radial radial, out int commandIndex)
        {
            commandIndex = -1;
            if (radial == null || radial.menuItem == null || radial.menuItemState == null)
            {
                return false;
            }

            int selectedIndex = radial.selectedIndex;
            // The selected index must be in range for both arrays, and its entry must be enabled
            // and non-null. A disabled entry yields false, so it is never treated as a selection.
            if (selectedIndex < 0 || selectedIndex >= radial.menuItem.Length || selectedIndex >= radial.menuItemState.Length || !radial.menuItemState[selectedIndex] || radial.menuItem[selectedIndex] == null)
            {
                return false;
            }

            commandIndex = radial.menuItem[selectedIndex].CommandIndex;
            return true;
        }

        private static bool IsManualLoadAmmoCommand(XUiC_Radial.RadialContextBlock context, int commandIndex)
        {
            if (context == null || context.Commands == null || commandIndex < 0 || commandIndex >= context.Commands.Length)
            {
                return false;
            }

            var blockValue = context.BlockValue;
            // The generic load command is recognised by its command text.
            return blockValue.Block is BlockManualTurret && context.Commands[commandIndex].text == BlockManualTurret.LoadAmmoCommand;
        }

        private static string ResolveItemIcon(string itemName)
        {
            ItemClass itemClass = ItemClass.GetItemClass(itemName, false);
            // When no item class exists for the name, the name itself is used as the icon sprite.
            return itemClass == null ? itemName : itemClass.GetIconName();
        }

        /// <summary>
        /// Holds the main menu's block context so it can be restored or acted on later, plus the id
        /// of the entity that opened the menu. The id is -1 when there was no focusing entity.
        /// </summary>
        private sealed class AmmoChoiceContext : XUiC_Radial.RadialContextAbs
        {
            internal readonly XUiC_Radial.RadialContextBlock Parent;
            internal readonly int PlayerEntityId;

            internal AmmoChoiceContext(XUiC_Radial.RadialContextBlock parent)
            {
                Parent = parent;
                PlayerEntityId = parent != null && parent.EntityFocusing != null ? parent.EntityFocusing.entityId : -1;
            }
        }

        private static void OpenAmmoChoiceRadial(XUiC_Radial radial, XUiC_Radial.RadialContextBlock parentContext)
        {
            // The old entries are cleared first so the main menu's commands do not stay mixed in
            // with the two ammo entries.
            radial.ResetRadialEntries();
            radial.CreateRadialEntry(CommandLoad556, ResolveItemIcon("ammo556M193"), "ItemIconAtlas", string.Empty, Localization.Get("blockcommand_loadammo556"), false);
            radial.CreateRadialEntry(CommandLoad762, ResolveItemIcon("ammo762mmBulletBall"), "ItemIconAtlas", string.Empty, Localization.Get("blockcommand_loadammo762"), false);
            // HandleAmmoChoice becomes the selection callback and IsAmmoChoiceStillValid the
            // validity check. The new context keeps a reference to the parent for the right-click
            // return path.
            radial.SetCommonData(GUI_2.UIUtils.GetButtonIconForAction(radial.xui.playerUI.playerInput.Activate), HandleAmmoChoice, new AmmoChoiceContext(parentContext), -1, false, IsAmmoChoiceStillValid);
            OpenImmediately(radial);
        }

        private static void RestoreMainRadial(XUiC_Radial radial, XUiC_Radial.RadialContextBlock parentContext)
        {
            if (radial == null || parentContext == null || GameManager.Instance?.World == null)
            {
                return;
            }

            // The main menu is rebuilt from the position, block value and entity saved when the
            // submenu opened, rather than from the current focus.
            radial.SetCurrentBlockData(GameManager.Instance.World, parentContext.BlockPos, parentContext.BlockValue, parentContext.EntityFocusing);
            OpenImmediately(radial);
        }

        private static void OpenImmediately(XUiC_Radial radial)
        {
            radial.Open();
            // Backdating openTime by displayDelay makes the delay count as already elapsed. For
            // example, at Time.time 10 with a delay of 0.3, openTime becomes 9.7, so the menu
            // shows on the next update.
            radial.openTime = Time.time - radial.displayDelay;
        }

        private static bool IsAmmoChoiceStillValid(XUiC_Radial radial, XUiC_Radial.RadialContextAbs context)
        {
            var ammoContext = context as AmmoChoiceContext;
            if (ammoContext == null)
            {
                return false;
            }

            EntityPlayerLocal player = radial?.xui?.playerUI?.entityPlayer;
            // The submenu stays valid only while the local player is the same entity that opened
            // it.
            return player != null && player.entityId == ammoContext.PlayerEntityId;
        }

        private static void HandleAmmoChoice(XUiC_Radial radial, int commandIndex, XUiC_Radial.RadialContextAbs context)
        {
            var ammoContext = context as AmmoChoiceContext;
            if (ammoContext == null || GameManager.Instance?.World == null)
            {
                return;
            }

            XUiC_Radial.RadialContextBlock parent = ammoContext.Parent;
            if (!(parent?.BlockValue.Block is BlockManualTurret))
            {
                return;
            }

            string command;
            // Any index other than the two defined entries does nothing.
            if (commandIndex == CommandLoad556)
            {
                command = BlockManualTurret.LoadAmmo556Command;
            }
            else if (commandIndex == CommandLoad762)
            {
                command = BlockManualTurret.LoadAmmo762Command;
            }
            else
            {
                return;
            }

            var blockValue = parent.BlockValue;
            // The chosen command string goes through the block's own OnBlockActivated with the
            // parent's world position, value and entity, so the block performs the actual loading.
            blockValue.Block.OnBlockActivated(command, GameManager.Instance.World, parent.BlockPos, parent.BlockValue, parent.EntityFocusing);
        }
    }

    [HarmonyPatch(typeof(LockManager), "LockGrantedLocal")]
    internal static class LockManager_LockGrantedLocal_Patch
    {
        /// <summary>
        /// A lock granted on a manual turret, asked for by RequestSessionLock, starts the local
        /// player's session.
        /// </summary>
        private static void Postfix(ILockTarget target)
        {
            if (target is TileEntityPoweredRangedTrap tileEntity && ManualTurretRuntime.IsManual(tileEntity))
            {
                ManualTurretRuntime.BeginSessionFromLock(tileEntity, GameManager.Instance?.World?.GetPrimaryPlayer());
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_PowerRangedTrapWindowGroup), "OnOpen")]
    internal static class XUiC_PowerRangedTrapWindowGroup_OnOpen_Patch
    {
        /// <summary>
        /// Opening the trap window on a manual turret starts a session through its camera preview;
        /// BeginSession ignores other traps.
        /// </summary>
        private static void Postfix(XUiC_PowerRangedTrapWindowGroup __instance)
        {
            ManualTurretRuntime.BeginSession(__instance);
        }
    }

    [HarmonyPatch(typeof(XUiC_CameraWindow), "OnPreviewClicked")]
    internal static class XUiC_CameraWindow_OnPreviewClicked_Patch
    {
        /// <summary>
        /// For manual turrets this replaces the vanilla maximise flow. It stops running turret
        /// sound loops and moves the player to one unit behind the block's forward direction,
        /// facing the block's rotation. It then reopens the view as the "powercamera" group.
        /// </summary>
        private static bool Prefix(XUiC_CameraWindow __instance, XUiController _sender, int _mouseButton)
        {
            var tileEntity = __instance?.TileEntity as TileEntityPoweredRangedTrap;
            if (tileEntity == null || !ManualTurretRuntime.IsManual(tileEntity))
            {
                return true;
            }

            var player = __instance.xui.playerUI.entityPlayer;
            ManualTurretRuntime.StopKnownManualTurretLoops(player, true);
            ManualTurretRuntime.GetController(tileEntity)?.StopOverheatLoop();
            player.SetPosition(tileEntity.BlockTransform.position + tileEntity.BlockTransform.forward * -1f + Origin.position, true);
            player.SetRotation(tileEntity.BlockTransform.eulerAngles);
            // The static flag is consumed and reset by the OnOpen shell (see
            // OpenManualTurretCameraShell), which reads it to set maximizedWindow.
            XUiC_CameraWindow.hackyIsOpeningMaximizedWindow = true;
            XUiC_CameraWindow.lastWindowGroup = __instance.windowGroup.Id;
            __instance.xui.playerUI.windowManager.Close(__instance.windowGroup, false);
            // The tile entity and edge-detection setting are assigned to the camera group before
            // Open, so its OnOpen already sees the manual turret.
            var cameraGroup = (XUiC_PowerCameraWindowGroup)((XUiWindowGroup)__instance.xui.playerUI.windowManager.GetWindow("powercamera")).Controller;
            cameraGroup.TileEntity = tileEntity;
            cameraGroup.UseEdgeDetection = __instance.UseEdgeDetection;
            __instance.xui.playerUI.windowManager.Open("powercamera", true);
            player.PlayOneShot("motion_sensor_trigger", false, false, false, null);
            return false;
        }
    }

    [HarmonyPatch(typeof(XUiC_CameraWindow), "OnOpen")]
    internal static class XUiC_CameraWindow_OnOpen_Patch
    {
        private static bool Prefix(XUiC_CameraWindow __instance)
        {
            var tileEntity = __instance?.TileEntity as TileEntityPoweredRangedTrap;
            // Only the maximised "powercamera" group gets the manual shell; other groups opening
            // this window follow the vanilla path.
            if (tileEntity == null || !ManualTurretRuntime.IsManual(tileEntity) || __instance.windowGroup?.Id != "powercamera")
            {
                return true;
            }

            OpenManualTurretCameraShell(__instance, tileEntity);
            return false;
        }

        private static void OpenManualTurretCameraShell(XUiC_CameraWindow window, TileEntityPoweredRangedTrap tileEntity)
        {
            window.IsDirty = true;
            // A non-null cameraController means the shell was already built for this window. Only
            // the preview is hidden again, which avoids repeating the access registration and view
            // setup below.
            if (window.cameraController != null)
            {
                SuppressVanillaPreview(window);
                return;
            }

            window.maximizedWindow = XUiC_CameraWindow.hackyIsOpeningMaximizedWindow;
            XUiC_CameraWindow.hackyIsOpeningMaximizedWindow = false;
            if (!window.maximizedWindow && XUiC_CameraWindow.firstPass)
            {
                XUiC_CameraWindow.firstPass = false;
            }

            EntityPlayerLocal player = window.xui?.playerUI?.entityPlayer;
            var powerCamera = tileEntity.BlockTransform?.GetComponent<IPowerSystemCamera>();
            // Without a local player or an IPowerSystemCamera component on the block there is
            // nothing to drive, so all modal windows are closed instead.
            if (player == null || powerCamera == null)
            {
                window.xui?.playerUI?.windowManager?.CloseAllOpenModalWindows();
                return;
            }

            // The steps from here to the click-handler removal tear down whatever preview the
            // window still holds. They destroy the sensor camera, release the render texture,
            // blank and hide the view, and unhook the preview click.
            if (window.sensorCamera != null)
            {
                UnityEngine.Object.DestroyImmediate(window.sensorCamera.gameObject);
                window.sensorCamera = null;
            }

            if (window.myRenderTexture != null)
            {
                window.myRenderTexture.Release();
                window.myRenderTexture = null;
            }

            if (window.cameraView != null)
            {
                window.cameraView.Texture = null;
                window.cameraView.IsVisible = false;
            }

            if (window.cameraClick != null)
            {
                window.cameraClick.Controller.OnPress -= window.OnPreviewClicked;
            }

            // The cone is given a white colour with zero alpha and then activated alongside the
            // laser.
            Color coneColor = Color.white;
            coneColor.a = 0f;
            powerCamera.SetConeColor(coneColor);
            powerCamera.SetConeActive(true);
            powerCamera.SetLaserActive(true);
            // Both the camera component and the tile entity are marked as accessed by this player,
            // and the tile entity is flagged modified.
            powerCamera.SetUserAccessing(player.entityId);
            tileEntity.SetUserAccessing(true);
            tileEntity.SetModified();
            // The player is put in first person with the camera detached, so the Update patch can
            // move the first-person camera onto the turret.
            player.SetFirstPersonView(true, false);
            player.SetCameraAttachedToPlayer(false, false);
            window.xui.playerUI.CursorController.SetCursorHidden(true);
            // Storing the controller is what sends later OnOpen calls down the early-return path.
            // The "camera" child transform is what the Update patch positions against.
            window.cameraController = powerCamera;
            window.cameraParentTransform = tileEntity.BlockTransform.FindInChilds("camera");
            SuppressVanillaPreview(window);
        }

        /// <summary>
        /// Hides the window's own view and the camera view, and turns off multiple-camera
        /// occlusion. It runs on open and again every frame, through the copy in the Update patch.
        /// </summary>
        private static void SuppressVanillaPreview(XUiC_CameraWindow window)
        {
            if (window == null)
            {
                return;
            }

            if (window.ViewComponent != null)
            {
                window.ViewComponent.IsVisible = false;
            }

            if (OcclusionManager.Instance != null)
            {
                OcclusionManager.Instance.SetMultipleCameras(false);
            }

            if (window.cameraView != null)
            {
                window.cameraView.Texture = null;
                window.cameraView.IsVisible = false;
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_CameraWindow), "CreateCamera")]
    internal static class XUiC_CameraWindow_CreateCamera_Patch
    {
        private static bool Prefix(XUiC_CameraWindow __instance)
        {
            var tileEntity = __instance?.TileEntity as TileEntityPoweredRangedTrap;
            // CreateCamera is skipped for manual turrets, so no render camera or texture is
            // created for the preview.
            return tileEntity == null || !ManualTurretRuntime.IsManual(tileEntity);
        }
    }

    [HarmonyPatch(typeof(XUiC_CameraWindow), "Update")]
    internal static class XUiC_CameraWindow_Update_Patch
    {
        /// <summary>
        /// For manual turrets in the maximised "powercamera" group this prefix always returns
        /// false, so the vanilla Update never runs while that view is open; other groups, such as
        /// the trap window's preview, keep the vanilla Update.
        /// </summary>
        private static bool Prefix(XUiC_CameraWindow __instance, float _dt)
        {
            var tileEntity = __instance?.TileEntity as TileEntityPoweredRangedTrap;
            if (tileEntity == null || !ManualTurretRuntime.IsManual(tileEntity) || __instance.windowGroup?.Id != "powercamera")
            {
                return true;
            }

            var cameraGroup = (XUiC_PowerCameraWindowGroup)((XUiWindowGroup)__instance.xui.playerUI.windowManager.GetWindow("powercamera")).Controller;
            XUiController ammoCounter = cameraGroup.GetChildById("minigunAmmo");
            XUiController crosshair = cameraGroup.GetChildById("minigunCrosshair");
            // Crosshair preferences are applied every frame, so changes to the options take effect
            // while the view is open. The ammo counter is kept hidden.
            ManualTurretRuntime.SetActiveLocalTurret(tileEntity);
            SetVisible(ammoCounter, false);
            ApplyCrosshairPreferences(crosshair);
            SuppressVanillaPreview(__instance);

            // The camera child is resolved lazily. If the block transform is gone, all modal
            // windows close and the frame ends.
            if (__instance.cameraParentTransform == null)
            {
                if (tileEntity.BlockTransform == null)
                {
                    __instance.xui.playerUI.windowManager.CloseAllOpenModalWindows();
                    return false;
                }

                __instance.cameraParentTransform = tileEntity.BlockTransform.FindInChilds("camera");
            }

            if (__instance.cameraParentTransform != null)
            {
                Transform playerTransform = __instance.xui.playerUI.entityPlayer.vp_FPCamera.Transform;
                var properties = tileEntity.blockValue.Block.Properties;
                // With the default offset of -0.035, the first-person camera sits 0.035 units
                // behind the camera child along its forward direction. LookAt then faces it along
                // that forward direction. A positive property value would place the camera ahead
                // of the child and turn it around.
                float backOffset = properties.Values.ContainsKey("MountedCameraBackOffset")
                    ? properties.GetFloat("MountedCameraBackOffset") : -0.035f;
                playerTransform.position = __instance.cameraParentTransform.position + __instance.cameraParentTransform.forward * backOffset;
                playerTransform.LookAt(__instance.cameraParentTransform);
            }

            ManualTurretRuntime.UpdateCamera(__instance.xui, tileEntity, __instance.cameraController as AutoTurretController);
            // SetModified is throttled to once per real-time second, through nextModifiedTime.
            if (Time.realtimeSinceStartup > __instance.nextModifiedTime)
            {
                tileEntity.SetModified();
                __instance.nextModifiedTime = Time.realtimeSinceStartup + 1f;
            }
            return false;
        }

        private static void SuppressVanillaPreview(XUiC_CameraWindow window)
        {
            if (window == null)
            {
                return;
            }

            if (window.ViewComponent != null)
            {
                window.ViewComponent.IsVisible = false;
            }

            if (OcclusionManager.Instance != null)
            {
                OcclusionManager.Instance.SetMultipleCameras(false);
            }

            if (window.cameraView != null)
            {
                window.cameraView.Texture = null;
                window.cameraView.IsVisible = false;
            }
        }

        private static void ApplyCrosshairPreferences(XUiController controller)
        {
            var view = controller?.ViewComponent as XUiV_Sprite;
            // The crosshair shows only when both the debug HUD preference and the draw-crosshair
            // preference are true.
            bool crosshairVisible = GamePrefs.GetBool(EnumGamePrefs.DebugHUDEnabled) && GamePrefs.GetBool(EnumGamePrefs.OptionsHUDDrawCrosshair);
            SetVisible(controller, crosshairVisible);
            if (!crosshairVisible || view == null)
            {
                return;
            }

            // Scale is clamped to 0.5–3 and opacity to 0–1. A colour index outside crosshairColors
            // falls back to white, and the chosen colour's alpha is multiplied by the opacity.
            float size = Mathf.Clamp(GamePrefs.GetFloat(EnumGamePrefs.OptionsHUDCrosshairScale), 0.5f, 3f);
            float opacity = Mathf.Clamp01(GamePrefs.GetFloat(EnumGamePrefs.OptionsHUDCrosshairOpacity));
            int colorIndex = GamePrefs.GetInt(EnumGamePrefs.OptionsHUDCrosshairColor);
            var color = Color.white;
            if (colorIndex >= 0 && colorIndex < EntityPlayerLocal.crosshairColors.Count)
            {
                color = EntityPlayerLocal.crosshairColors[colorIndex];
            }
            color.a *= opacity;
            view.Color = color;
            view.SetColorImmediately(color);
            // Side length is the screen height × 0.059 × scale, rounded, with a minimum of 1. For
            // example, 1080 × 0.059 × 1 = 63.72, which rounds to 64 px, and a scale of 0.5 gives
            // 32 px.
            int px = Mathf.Max(1, Mathf.RoundToInt(Screen.height * 0.059f * size));
            view.Size = new Vector2i(px, px);
        }

        private static void SetVisible(XUiController controller, bool visible)
        {
            if (controller?.ViewComponent != null)
            {
                controller.ViewComponent.IsVisible = visible;
            }
        }
    }

    [HarmonyPatch(typeof(XUiC_CameraWindow), "OnClose")]
    internal static class XUiC_CameraWindow_OnClose_Patch
    {
        /// <summary>
        /// The overheat loop stops on any close of a manual turret's camera window, but the session
        /// end and the local lock release happen only for the "powercamera" group.
        /// </summary>
        private static void Postfix(XUiC_CameraWindow __instance)
        {
            var tileEntity = __instance?.TileEntity as TileEntityPoweredRangedTrap;
            if (tileEntity == null || !ManualTurretRuntime.IsManual(tileEntity))
            {
                return;
            }

            ManualTurretRuntime.GetController(tileEntity)?.StopOverheatLoop();

            if (__instance.windowGroup?.Id == "powercamera")
            {
                ManualTurretRuntime.EndSession(tileEntity, __instance.xui, false);
                ManualTurretRuntime.ReleaseLocalSessionLock(tileEntity);
                // The "powerrangedtrap" window is closed one frame later through a coroutine on
                // the local player, rather than inside this close call.
                __instance.xui.playerUI.entityPlayer.StartCoroutine(CloseTrapWindowNextFrame(__instance.xui));
            }
        }

        private static IEnumerator CloseTrapWindowNextFrame(XUi xui)
        {
            yield return null;
            xui.playerUI.windowManager.Close("powerrangedtrap");
        }
    }

    [HarmonyPatch(typeof(AutoTurretFireController), "findTarget")]
    internal static class AutoTurretFireController_FindTarget_Patch
    {
        private static bool Prefix(AutoTurretFireController __instance)
        {
            // Skipping findTarget keeps manual turrets from acquiring targets on their own.
            return !ManualTurretRuntime.IsManual(__instance?.TileEntity);
        }
    }

    [HarmonyPatch(typeof(AutoTurretFireController), "PlayerFire")]
    internal static class AutoTurretFireController_PlayerFire_Patch
    {
        /// <summary>
        /// A button release always goes to vanilla. A press is blocked without effect when the
        /// turret is unpowered or its damage has reached MaxDamage, and blocked with a denial sound
        /// while cooling down. It passes to vanilla only when ammo is above zero.
        /// </summary>
        private static bool Prefix(AutoTurretFireController __instance, bool buttonPressed)
        {
            var tileEntity = __instance?.TileEntity;
            if (!ManualTurretRuntime.IsManual(tileEntity))
            {
                return true;
            }

            if (!buttonPressed)
            {
                return true;
            }

            if (!ManualTurretRuntime.IsPowered(tileEntity) || tileEntity.blockValue.damage >= tileEntity.blockValue.Block.MaxDamage)
            {
                return false;
            }

            var controller = ManualTurretRuntime.GetController(tileEntity);
            if (controller != null && controller.IsCoolingDown())
            {
                controller.PlayOverheatDeniedSound();
                return false;
            }

            if (ManualTurretRuntime.CountAmmo(tileEntity) > 0)
            {
                return true;
            }

            // With no ammo, the dry-fire sound plays only when the controller exists and more than
            // 0.2 s have passed since its LastShotTime.
            if (controller != null && Time.time > controller.LastShotTime + 0.2f)
            {
                Audio.Manager.BroadcastPlay("dryfire");
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(AutoTurretFireController), "Fire")]
    internal static class AutoTurretFireController_Fire_Patch
    {
        /// <summary>
        /// A fresh FireState is always created. For non-manual turrets, AmmoBefore stays -1 and
        /// ScopeOpened stays false, so Postfix and Finalizer leave them alone.
        /// </summary>
        private static void Prefix(AutoTurretFireController __instance, ref FireState __state)
        {
            __state = new FireState();
            var tileEntity = __instance?.TileEntity;
            if (!ManualTurretRuntime.IsManual(tileEntity))
            {
                return;
            }

            __state.TileEntity = tileEntity;
            // The name of the first loaded stack is read before Fire runs, because the per-round
            // wear in Postfix depends on which round was about to be fired.
            __state.ConsumedAmmoItemName = PeekNextAmmoItemName(tileEntity);
            ManualTurretRuntime.BeginManualFireScope(tileEntity);
            // ScopeOpened is set right after BeginManualFireScope, so the Finalizer closes the
            // scope on every path once it has been opened.
            __state.ScopeOpened = true;
            ApplyCrosshairAimZero(__instance, tileEntity, __state);
            ManualTurretRuntime.GetController(tileEntity)?.ApplyVanillaMuzzleParticlePolicy();
            __state.AmmoBefore = ManualTurretRuntime.CountAmmo(tileEntity);
        }

        private static void Postfix(AutoTurretFireController __instance, FireState __state)
        {
            // The cone rotation is restored before any early return, so it is undone even when no
            // round was consumed.
            RestoreCrosshairAimZero(__state);
            var tileEntity = __instance?.TileEntity;
            if (__state == null || __state.AmmoBefore < 0 || !ManualTurretRuntime.IsManual(tileEntity))
            {
                return;
            }

            int ammoAfter = ManualTurretRuntime.CountAmmo(tileEntity);
            // A shot is recognised only by the ammo count dropping. An unchanged or higher count
            // means no shot handling, no display update and no wear.
            if (ammoAfter >= __state.AmmoBefore)
            {
                return;
            }

            var controller = ManualTurretRuntime.GetController(tileEntity);
            controller?.HandleShotFired(true);
            if (controller != null)
            {
                controller.CurrentDisplayAmmo = ammoAfter;
            }
            // Wear is applied only on the server, as block damage. That damage is what PlayerFire
            // compares with MaxDamage, so enough rounds eventually stop the turret from firing.
            if (SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                int wear = GetMechanicalWearForRound(tileEntity, __state.ConsumedAmmoItemName);
                if (wear > 0)
                {
                    tileEntity.blockValue.Block.DamageBlock(GameManager.Instance.World, new BlockValueRef(tileEntity.ToWorldPos()), tileEntity.blockValue, wear, -1, null, false, false);
                }
            }
        }

        private static string PeekNextAmmoItemName(TileEntityPoweredRangedTrap tileEntity)
        {
            // Returns the item name of the first non-empty stack in slot order, or null when there
            // are no slots or every stack is empty.
            var slots = tileEntity?.ItemSlots;
            if (slots == null)
            {
                return null;
            }

            for (int i = 0; i < slots.Length; i++)
            {
                var stack = slots[i];
                if (stack != null && !stack.IsEmpty() && stack.count > 0 && stack.itemValue?.ItemClass != null)
                {
                    return stack.itemValue.ItemClass.GetItemName();
                }
            }

            return null;
        }

        private static int GetMechanicalWearForRound(TileEntityPoweredRangedTrap tileEntity, string ammoItemName)
        {
            var properties = tileEntity?.blockValue.Block?.Properties;
            if (properties == null)
            {
                return 1;
            }

            // With MinigunWearPerRound set to 2 and MinigunApExtraWearPerRound set to 3, an
            // ammo762mmBulletAP round costs 5 and any other round costs 2. A negative total is
            // clamped to 0, which means no damage.
            int wear = properties.Values.ContainsKey("MinigunWearPerRound")
                ? properties.GetInt("MinigunWearPerRound") : 1; // Every eligible round pays 1 base wear by default.
            if (ammoItemName == "ammo762mmBulletAP" && properties.Values.ContainsKey("MinigunApExtraWearPerRound"))
            {
                wear += properties.GetInt("MinigunApExtraWearPerRound");
            }
            return Mathf.Max(0, wear);
        }

        /// <summary>
        /// Runs whether or not Fire threw. The second restore is a no-op after Postfix, because
        /// AimCorrectionApplied is cleared. Returning __exception unchanged lets any exception
        /// propagate.
        /// </summary>
        private static Exception Finalizer(AutoTurretFireController __instance, FireState __state, Exception __exception)
        {
            RestoreCrosshairAimZero(__state);
            if (__state != null && __state.ScopeOpened)
            {
                ManualTurretRuntime.EndManualFireScope(__state.TileEntity ?? __instance?.TileEntity);
            }
            return __exception;
        }

        private static void ApplyCrosshairAimZero(AutoTurretFireController fireController, TileEntityPoweredRangedTrap tileEntity, FireState state)
        {
            // Zeroing is skipped when there is no cone or block transform, the
            // MountedAimZeroDistance property is absent, the distance is 0.1 or less, or there is
            // no "camera" child.
            if (fireController?.Cone == null || tileEntity?.BlockTransform == null || state == null)
            {
                return;
            }

            var properties = tileEntity.blockValue.Block?.Properties;
            if (properties == null || !properties.Values.ContainsKey("MountedAimZeroDistance"))
            {
                return;
            }

            float zeroDistance = properties.GetFloat("MountedAimZeroDistance");
            if (zeroDistance <= 0.1f)
            {
                return;
            }

            Transform camera = tileEntity.BlockTransform.FindInChilds("camera");
            if (camera == null)
            {
                return;
            }

            // The target lies zeroDistance ahead of the camera. For example, a camera at (0,1,0)
            // facing +z with a distance of 100 gives (0,1,100). A cone at (0,0.5,-0.2) then gets
            // the direction (0,0.5,100.2) before normalising.
            Vector3 target = camera.position + camera.forward * zeroDistance;
            Vector3 direction = target - fireController.Cone.position;
            if (direction.sqrMagnitude <= 0.0001f)
            {
                return;
            }

            direction.Normalize();
            Vector3 away = -direction;
            Vector3 up = camera.up;
            // When the away vector is nearly parallel to the camera's up, LookRotation has no
            // usable up, so the block's up is used instead.
            if (Vector3.Cross(away, up).sqrMagnitude <= 0.0001f)
            {
                up = tileEntity.BlockTransform.up;
            }

            state.Cone = fireController.Cone;
            // The local rotation is saved before the cone is turned, so RestoreCrosshairAimZero
            // can put it back exactly. The cone's forward axis is pointed away from the target,
            // not toward it.
            state.OriginalConeLocalRotation = state.Cone.localRotation;
            state.AimCorrectionApplied = true;
            state.Cone.rotation = Quaternion.LookRotation(away, up);
        }

        private static void RestoreCrosshairAimZero(FireState state)
        {
            if (state != null && state.AimCorrectionApplied && state.Cone != null)
            {
                state.Cone.localRotation = state.OriginalConeLocalRotation;
                state.AimCorrectionApplied = false;
            }
        }

        /// <summary>
        /// Carries data from Prefix to Postfix and Finalizer for one Fire call. AmmoBefore at -1
        /// marks a call that was not handled as manual.
        /// </summary>
        private sealed class FireState
        {
            public TileEntityPoweredRangedTrap TileEntity;
            public string ConsumedAmmoItemName;
            public Transform Cone;
            public Quaternion OriginalConeLocalRotation;
            public bool AimCorrectionApplied;
            public bool ScopeOpened;
            public int AmmoBefore = -1;
        }
    }

    [HarmonyPatch(typeof(TileEntityPoweredRangedTrap), "ClientUpdate")]
    internal static class TileEntityPoweredRangedTrap_ClientUpdate_Patch
    {
        private static void Postfix(TileEntityPoweredRangedTrap __instance)
        {
            if (!ManualTurretRuntime.IsManual(__instance))
            {
                return;
            }

            // Client updates refresh both ammo state and player pose for manual turrets, while the
            // powered-block tick below refreshes only ammo state.
            ManualTurretRuntime.UpdateAmmoState(__instance);
            ManualTurretRuntime.UpdatePlayerPose(__instance);
        }
    }

    [HarmonyPatch(typeof(TileEntityPoweredBlock), "UpdateTick")]
    internal static class TileEntityPoweredBlock_UpdateTick_Patch
    {
        private static void Postfix(TileEntityPoweredBlock __instance)
        {
            if (__instance is TileEntityPoweredRangedTrap tileEntity && ManualTurretRuntime.IsManual(tileEntity))
            {
                ManualTurretRuntime.UpdateAmmoState(tileEntity);
            }
        }
    }

    [HarmonyPatch(typeof(AvatarMultiBodyController), "LateUpdate")]
    internal static class AvatarMultiBodyController_LateUpdate_Patch
    {
        private static void Postfix(AvatarMultiBodyController __instance)
        {
            if (__instance?.Entity is EntityPlayer player)
            {
                // Runs after every player avatar's LateUpdate, not only for turret users.
                // UpdatePlayerAttachment is called for each EntityPlayer.
                ManualTurretRuntime.UpdatePlayerAttachment(player);
            }
        }
    }

    [HarmonyPatch(typeof(EntityPlayer), "SetDead")]
    internal static class EntityPlayer_SetDead_Patch
    {
        private static void Prefix(EntityPlayer __instance)
        {
            // Only players carrying the buffMinigunAnimator buff are looked up as turret users
            // before death.
            if (__instance == null || !__instance.Buffs.HasBuff("buffMinigunAnimator"))
            {
                return;
            }

            TileEntityPoweredRangedTrap tileEntity = ManualTurretRuntime.FindManualTurretUsedBy(__instance);
            if (tileEntity == null)
            {
                return;
            }

            // The UI is passed only for the local player; for remote players xui is null. The
            // session ends with the flag set to true and the server lock is released forcibly.
            XUi xui = __instance is EntityPlayerLocal localPlayer ? localPlayer.PlayerUI.xui : null;
            ManualTurretRuntime.EndSession(tileEntity, xui, true);
            ManualTurretRuntime.ForceReleaseServerSessionLock(tileEntity);
        }
    }

    [HarmonyPatch(typeof(TileEntityPowered), "get_IsPowered")]
    internal static class TileEntityPowered_IsPowered_Patch
    {
        private static bool Prefix(TileEntityPowered __instance, ref bool __result)
        {
            // Self-powered turrets report IsPowered as true without running the vanilla getter.
            if (!ManualTurretRuntime.IsSelfPowered(__instance))
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(TileEntityPoweredBlock), "get_IsToggled")]
    internal static class TileEntityPoweredBlock_IsToggled_Patch
    {
        private static bool Prefix(TileEntityPoweredBlock __instance, ref bool __result)
        {
            // Self-powered turrets also report IsToggled as true, so the on/off switch state is
            // bypassed for them.
            if (!ManualTurretRuntime.IsSelfPowered(__instance))
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(AutoTurretFireController), "Update")]
    internal static class AutoTurretFireController_Update_Patch
    {
        private static void Postfix(AutoTurretFireController __instance)
        {
            if (__instance?.atc == null || __instance.atc.TileEntity == null || !ManualTurretRuntime.IsManual(__instance.atc.TileEntity))
            {
                return;
            }

            // The extra advance happens only on the server, only when no user is accessing the
            // turret, and only while coolOffTime is strictly between 0 and coolOffTimeMax.
            if (__instance.atc.UserAccessingId != -1 || __instance.coolOffTime <= 0f || __instance.coolOffTime >= __instance.coolOffTimeMax || !SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                return;
            }

            // One more frame's delta is added after the vanilla Update has already run.
            __instance.coolOffTime += Time.deltaTime;
        }
    }
}
