/*
 * Harmony postfixes on the fire controller's entity-damage and block-damage methods re-target
 * damage for three 7.62 ammo items fired from a manual turret. TryGetManual762Profile maps the
 * item name and damage kind to a block property and to a fixed base value. Each postfix adds
 * (property value − base) to the already computed result, so other modifiers in the result are
 * kept. Block damage is then capped at the material's MaxIncomingDamage.
 */
using HarmonyLib;
using UnityEngine;

namespace MountedMinigun.HarmonyPatches {
    [HarmonyPatch(typeof(AutoTurretFireController), "GetDamageEntity")]
    internal static class AutoTurretFireController_GetDamageEntity_ManualTurret762Patch {
        private const string EntityDamageProfile = "EntityDamage";
        internal const string BlockDamageProfile = "BlockDamage";

        /// <summary>
        /// Worked example: ball ammo, entity kind, base 47, property Minigun762BallEntityDamage 60.
        /// A computed result of 50 becomes 50 + (60 − 47) = 63.
        /// </summary>
        private static void Postfix(AutoTurretFireController __instance, ItemValue _itemValue, ref float __result) {
            if (!TryGetManual762Profile(__instance?.TileEntity, _itemValue, EntityDamageProfile, out float targetDamage, out float nativeBaseDamage)) {
                return;
            }

            __result = __result + (targetDamage - nativeBaseDamage);
        }

        /// <summary>
        /// False leaves the result untouched: non-manual turret, null item class, unknown item or
        /// kind, missing property, or a property value of 0 or less.
        /// </summary>
        internal static bool TryGetManual762Profile(TileEntityPoweredRangedTrap tileEntity, ItemValue itemValue,
            string damageKind, out float targetDamage, out float nativeBaseDamage) {
            targetDamage = 0f;
            nativeBaseDamage = 0f;
            if (!ManualTurretRuntime.IsManual(tileEntity) || itemValue?.ItemClass == null) {
                return false;
            }

            string itemName = itemValue.ItemClass.GetItemName();
            if (!TryGetVanilla762BaseDamage(itemName, damageKind, out nativeBaseDamage)) {
                return false;
            }

            string propertyName = GetProfilePropertyName(itemName, damageKind);
            if (string.IsNullOrEmpty(propertyName)) {
                return false;
            }

            DynamicProperties properties = tileEntity.blockValue.Block.Properties;
            if (properties == null || !properties.Values.ContainsKey(propertyName)) {
                return false;
            }

            targetDamage = properties.GetFloat(propertyName);
            return targetDamage > 0f;
        }

        /// <summary>
        /// Only the two known kinds produce a suffix, giving names such as Minigun762ApBlockDamage.
        /// </summary>
        private static string GetProfilePropertyName(string itemName, string damageKind) {
            string suffix = damageKind == EntityDamageProfile
                ? EntityDamageProfile
                : damageKind == BlockDamageProfile ? BlockDamageProfile : null;
            if (suffix == null) {
                return null;
            }

            switch (itemName) {
                case "ammo762mmBulletBall":
                    return "Minigun762Ball" + suffix;
                case "ammo762mmBulletHP":
                    return "Minigun762Hp" + suffix;
                case "ammo762mmBulletAP":
                    return "Minigun762Ap" + suffix;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Fixed per-item values that the postfixes subtract; entity and block kinds each have
        /// their own value.
        /// </summary>
        private static bool TryGetVanilla762BaseDamage(string itemName, string damageKind, out float baseDamage) {
            baseDamage = 0f;
            bool entityDamage = damageKind == EntityDamageProfile;
            bool blockDamage = damageKind == BlockDamageProfile;
            if (!entityDamage && !blockDamage) {
                return false;
            }

            switch (itemName) {
                case "ammo762mmBulletBall":
                    baseDamage = entityDamage ? 47f : 8f;
                    return true;
                case "ammo762mmBulletHP":
                    baseDamage = entityDamage ? 52f : 9f;
                    return true;
                case "ammo762mmBulletAP":
                    baseDamage = entityDamage ? 57f : 10f;
                    return true;
                default:
                    return false;
            }
        }
    }

    [HarmonyPatch(typeof(AutoTurretFireController), "GetDamageBlock")]
    internal static class AutoTurretFireController_GetDamageBlock_ManualTurret762Patch {
        private static void Postfix(AutoTurretFireController __instance, ItemValue _itemValue,
            BlockValue _blockValue, ref float __result) {
            if (!AutoTurretFireController_GetDamageEntity_ManualTurret762Patch.TryGetManual762Profile(
                __instance?.TileEntity, _itemValue, AutoTurretFireController_GetDamageEntity_ManualTurret762Patch.BlockDamageProfile, out float targetDamage, out float nativeBaseDamage)) {
                return;
            }

            // Worked example: result 20, target 12, base 8 gives 24, and a material limit of 20
            // caps it at 20. A missing material gives float.MaxValue, so there is no cap.
            float retargetedDamage = __result + targetDamage - nativeBaseDamage;
            float blockMaterialLimit = _blockValue.Block?.blockMaterial?.MaxIncomingDamage ?? float.MaxValue;
            __result = Mathf.Min(blockMaterialLimit, retargetedDamage);
        }
    }
}
