/*
 * Entry point: applies every Harmony patch in this assembly, sets up the turret HUD overlay, then
 * logs that loading finished.
 */
using System.Reflection;
using HarmonyLib;

public sealed class MountedMinigunModApi : IModApi
{
    public void InitMod(Mod modInstance)
    {
        new Harmony("com.example.mountedminigun.v30").PatchAll(Assembly.GetExecutingAssembly());
        ManualTurretHudOverlay.Ensure();
        Log.Out("[MountedMinigun] 3.0 patches loaded.");
    }
}
