/*
 * Stand-in for the game host itself: the game manager, log, localisation, audio and particle
 * feedback, the mod loader that reads a mod folder and calls each IModApi.InitMod, and GameHost,
 * which starts a single-player game and runs frames. Everything a player would see or hear is
 * kept in GameHost.Feedback so it can be printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

public interface IModApi
{
    void InitMod(Mod modInstance);
}

public class Mod
{
    public string Name;
    public string Version;
    public string Path;
}

public static class Log
{
    public static void Out(string text) => GameHost.Report("log: " + text);
    public static void Warning(string text) => GameHost.Report("warning: " + text);
    public static void Error(string text) => GameHost.Report("error: " + text);
}

public static class Localization
{
    public static readonly Dictionary<string, string> Entries = new Dictionary<string, string>();
    public static string Get(string key, bool caseInsensitive = false) => Entries.TryGetValue(key, out string v) ? v : key;
}

public static class Origin
{
    public static Vector3 position = Vector3.zero;
}

namespace Audio
{
    public static class Manager
    {
        /// <summary>Loop sounds (names ending in _lp) that are playing.</summary>
        public static readonly HashSet<string> Loops = new HashSet<string>();

        /// <summary>
        /// Only records the sound name as feedback: nothing is played, and the entity id, delay,
        /// looping and unique flags are ignored in this stub.
        /// </summary>
        public static void PlayInsidePlayerHead(string sound, int entityId = -1, float delay = 0f, bool isLooping = false, bool isUnique = false) => GameHost.Report("sound (in head): " + sound);
        public static void BroadcastPlay(string sound) => GameHost.Report("sound: " + sound);

        public static void BroadcastPlayByLocalPlayer(Vector3 position, string sound)
        {
            if (sound.EndsWith("_lp"))
            {
                Loops.Add(sound);
            }
            GameHost.Report($"sound at {position}: {sound}");
        }

        /// <summary>
        /// Both stop overloads ignore the entity id or position and only stop loops that
        /// BroadcastPlayByLocalPlayer registered; any other sound name does nothing.
        /// </summary>
        public static void BroadcastStop(int entityId, string sound) => Stop(sound);
        public static void BroadcastStop(Vector3 position, string sound) => Stop(sound);

        private static void Stop(string sound)
        {
            if (Loops.Remove(sound))
            {
                GameHost.Report("sound stopped: " + sound);
            }
        }
    }
}

public class ParticleEffect
{
    public string Name;
    public Vector3 Position;
    public Quaternion Rotation;
    public float Scale;
    public Color Color;
    /// <summary>
    /// Only the name, position, rotation, scale and colour are kept; the sound name, parent, light
    /// value and debug name are ignored in this stub.
    /// </summary>
    public ParticleEffect(string name, Vector3 position, Quaternion rotation, float scale, Color color, string soundName, Transform parent, float lightValue, string debugName)
    {
        Name = name;
        Position = position;
        Rotation = rotation;
        Scale = scale;
        Color = color;
    }
}

public static class FireControllerUtils
{
    /// <summary>
    /// Only records the effect name; no particle object is created in this stub.
    /// </summary>
    public static void SpawnParticleEffect(ParticleEffect effect, int entityId) => GameHost.Report("particle: " + effect.Name);
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : SingletonMonoBehaviour<T>
{
    public static T Instance { get; internal set; }
}

public class ConnectionManager : SingletonMonoBehaviour<ConnectionManager>
{
    /// <summary>
    /// A fixed value in this stub, so code that checks it always takes the server path, unlike a
    /// real session, where it depends on whether this instance is hosting.
    /// </summary>
    public bool IsServer => true;
}

public class GameManager
{
    public static GameManager Instance;
    /// <summary>
    /// Fixed to false in this stub, so code that checks it always runs as a client with a local
    /// player.
    /// </summary>
    public static bool IsDedicatedServer => false;
    public World World;
    public PersistentPlayerData LocalPlayerData = new PersistentPlayerData();
    public readonly List<ItemStack> Drops = new List<ItemStack>();
    public bool CursorOverride;

    public static void ShowTooltip(EntityPlayerLocal player, string text, string alt = "", string sound = "")
    {
        GameHost.Report("tooltip: " + text);
        if (!string.IsNullOrEmpty(sound))
        {
            Audio.Manager.PlayInsidePlayerHead(sound);
        }
    }

    public PersistentPlayerData GetPersistentLocalPlayer() => LocalPlayerData;

    /// <summary>
    /// Only appends the stack to Drops and records a line; no item entity is spawned in the world,
    /// and the velocity and entity id are ignored in this stub.
    /// </summary>
    public void ItemDropServer(ItemStack stack, Vector3 position, Vector3 velocity, int entityId)
    {
        Drops.Add(stack);
        GameHost.Report($"dropped {stack.count} {stack.itemValue.ItemClass.Name} at {position}");
    }

    /// <summary>
    /// Unlike a real effect spawn, this builds an empty object with one child named "sparks", each
    /// holding a bare ParticleSystem, so callers that look up child particle systems find
    /// something.
    /// </summary>
    public Transform SpawnParticleEffectClientForceCreation(ParticleEffect effect, int entityId, bool worldSpace)
    {
        GameObject go = new GameObject(effect.Name);
        go.AddComponent<ParticleSystem>();
        new GameObject("sparks").transform.SetParent(go.transform, false);
        go.transform.GetChild(0).gameObject.AddComponent<ParticleSystem>();
        GameHost.Report("particle: " + effect.Name);
        return go.transform;
    }

    /// <summary>
    /// Only stores the flag; the dialog argument is ignored and no cursor state changes in this
    /// stub.
    /// </summary>
    public void SetCursorEnabledOverride(bool enabled, bool dialog) => CursorOverride = enabled;
}

/// <summary>Starts a game, loads mods and runs frames, as the game's main loop would.</summary>
public static class GameHost
{
    public static readonly List<string> Feedback = new List<string>();
    /// <summary>Controls that Config/XUi declares, by window name: (element, name).</summary>
    private static readonly Dictionary<string, List<(string, string)>> xuiControls = new Dictionary<string, List<(string, string)>>();
    private static readonly List<(float, Action)> timers = new List<(float, Action)>();
    private static readonly HashSet<string> loadedMods = new HashSet<string>();
    public static EntityPlayerLocal Player;
    public static XUiC_Radial Radial;

    static GameHost()
    {
        ItemClass.Add("toolStoneAxe", 1, 10f, 5f);
        ItemClass.Add("ammo556M193", 300, 30f, 6f);
        ItemClass.Add("ammo762mmBulletBall", 300, 47f, 8f);
        ItemClass.Add("ammo762mmBulletHP", 300, 52f, 9f);
        ItemClass.Add("ammo762mmBulletAP", 300, 57f, 10f);
        Block.list.Add(new Block { blockID = 1, blockName = "woodBlock", MaxDamage = 500, blockMaterial = new MaterialBlock { id = "wood", MaxIncomingDamage = 10f } });
        Block.list.Add(new Block { blockID = 2, blockName = "concreteBlock", MaxDamage = 2000, blockMaterial = new MaterialBlock { id = "concrete" } });
    }

    public static void Report(string line) => Feedback.Add(line);

    public static List<string> TakeFeedback()
    {
        List<string> lines = new List<string>(Feedback);
        Feedback.Clear();
        return lines;
    }

    public static void After(float delay, Action action) => timers.Add((Time.time + delay, action));

    /// <summary>The Mods folder: the first one found walking up from the program's folder.</summary>
    public static string LocateModsFolder()
    {
        for (DirectoryInfo d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            if (Directory.Exists(Path.Combine(d.FullName, "Mods")))
            {
                return Path.Combine(d.FullName, "Mods");
            }
        }
        throw new DirectoryNotFoundException("No Mods folder above " + AppContext.BaseDirectory);
    }

    /// <summary>
    /// Loads each mod folder once: localisation, buffs, blocks and XUi from Config/, then the
    /// assemblies, calling InitMod on each IModApi.
    /// </summary>
    public static void LoadMods(string modsFolder)
    {
        foreach (string dir in Directory.GetDirectories(modsFolder).Where(d => File.Exists(Path.Combine(d, "ModInfo.xml"))))
        {
            if (!loadedMods.Add(Path.GetFullPath(dir)))
            {
                continue;
            }
            XElement info = XDocument.Load(Path.Combine(dir, "ModInfo.xml")).Root;
            Mod mod = new Mod { Name = info.Element("Name")?.Attribute("value")?.Value, Version = info.Element("Version")?.Attribute("value")?.Value, Path = dir };
            string config = Path.Combine(dir, "Config");
            LoadLocalization(Path.Combine(config, "Localization.txt"));
            foreach (XElement buff in LoadXml(Path.Combine(config, "buffs.xml"), "buff"))
            {
                BuffClass.Buffs[buff.Attribute("name").Value] = new BuffClass { Name = buff.Attribute("name").Value };
            }
            foreach (XElement window in LoadXml(Path.Combine(config, "XUi", "windows.xml"), "window"))
            {
                xuiControls[window.Attribute("name").Value] = window.Elements().Select(e => (e.Name.LocalName, e.Attribute("name")?.Value)).ToList();
            }
            List<Assembly> assemblies = Directory.GetFiles(dir, "*.dll").Select(Assembly.LoadFrom).ToList();
            foreach (XElement element in LoadXml(Path.Combine(config, "blocks.xml"), "block"))
            {
                LoadBlock(element, assemblies);
            }
            foreach (Type type in assemblies.SelectMany(Types).Where(t => typeof(IModApi).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try
                {
                    ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed initializing mod {mod.Name}: {ex.GetBaseException().Message}");
                }
            }
        }
    }

    private static IEnumerable<Type> Types(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.Where(t => t != null);
        }
    }

    private static IEnumerable<XElement> LoadXml(string path, string element) => File.Exists(path) ? XDocument.Load(path).Descendants(element) : Enumerable.Empty<XElement>();

    private static void LoadLocalization(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        foreach (string line in File.ReadLines(path).Skip(1).Where(l => l.Length > 0))
        {
            List<string> cells = new List<string> { string.Empty };
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cells[^1] += '"';
                    i++;
                }
                else if (line[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (line[i] == ',' && !quoted)
                {
                    cells.Add(string.Empty);
                }
                else
                {
                    cells[^1] += line[i];
                }
            }
            Localization.Entries[cells[0]] = cells[^1];
        }
    }

    /// <summary>Class "X" names the type BlockX, looked up in the mods' assemblies and then the host.</summary>
    private static void LoadBlock(XElement element, List<Assembly> assemblies)
    {
        DynamicProperties properties = new DynamicProperties();
        foreach (XElement p in element.Elements("property"))
        {
            properties.Values[p.Attribute("name").Value] = p.Attribute("value").Value;
        }
        string typeName = "Block" + (properties.Values.TryGetValue("Class", out string cls) ? cls : string.Empty);
        Type type = assemblies.Append(typeof(Block).Assembly).Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null) ?? typeof(Block);
        Block block = (Block)Activator.CreateInstance(type);
        block.blockID = Block.list.Count;
        block.blockName = element.Attribute("name").Value;
        block.Properties = properties;
        block.Init();
        Block.list.Add(block);
        ItemClass.Add(block.blockName, 1);
    }

    /// <summary>
    /// A new single-player game: a fresh world and local player with their UI. Earlier objects go,
    /// except those kept across loads; the world then runs for 6 s while it loads.
    /// </summary>
    public static EntityPlayerLocal NewGame()
    {
        foreach (GameObject go in new List<GameObject>(GameObject.Roots).Where(g => !g.keepOnLoad))
        {
            UnityEngine.Object.Destroy(go);
        }
        MonoBehaviour.Coroutines.Clear();
        timers.Clear();
        Audio.Manager.Loops.Clear();
        GameManager.Instance = new GameManager { World = new World() };
        ConnectionManager.Instance = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
        LockManager.Instance = new LockManager();
        Player = new GameObject("player").AddComponent<EntityPlayerLocal>();
        Player.world = GameManager.Instance.World;
        Player.CreationTimeSinceLevelLoad = Time.time;
        Player.SetPosition(new Vector3(0.5f, 1f, -2.5f));
        Player.inventory.slots[0] = new ItemStack(ItemClass.GetItemClass("toolStoneAxe", false).ToItemValue(), 1);
        GameManager.Instance.LocalPlayerData.EntityId = Player.entityId;
        GameObject model = new GameObject("playerModel");
        model.transform.SetParent(Player.transform, false);
        Player.emodel = model.AddComponent<EModelBase>();
        AvatarMultiBodyController avatar = model.AddComponent<AvatarMultiBodyController>();
        avatar.anim = model.AddComponent<Animator>();
        avatar.Entity = Player;
        Player.emodel.avatarController = avatar;
        GameObject camera = new GameObject("playerCamera");
        camera.transform.SetParent(Player.transform, false);
        Player.vp_FPCamera = camera.AddComponent<vp_FPCamera>();
        GameManager.Instance.World.LocalPlayer = Player;
        GameManager.Instance.World.Entities.Add(Player);
        CreatePlayerUI(Player);
        Step(60, 0.1f);
        Feedback.Clear();
        return Player;
    }

    private static void CreatePlayerUI(EntityPlayerLocal player)
    {
        LocalPlayerUI ui = new LocalPlayerUI { entityPlayer = player };
        ui.xui = new XUi { playerUI = ui, PlayerInventory = new XUiM_PlayerInventory(player) };
        player.PlayerUI = ui;
        XUiC_CameraWindow camera = new XUiC_CameraWindow { Id = "windowPowerCamera" };
        XUiC_PowerCameraWindowGroup cameraGroup = AddGroup(ui, "powercamera", new XUiC_PowerCameraWindowGroup { CameraWindow = camera });
        cameraGroup.AddChild(camera);
        foreach ((string element, string name) in xuiControls.TryGetValue("powercamera", out var controls) ? controls : new List<(string, string)>())
        {
            cameraGroup.AddChild(new XUiController { Id = name, ViewComponent = element == "sprite" ? new XUiV_Sprite() : new XUiView() });
        }
        XUiC_CameraWindow preview = new XUiC_CameraWindow { Id = "windowRangedTrapPreview" };
        AddGroup(ui, "powerrangedtrap", new XUiC_PowerRangedTrapWindowGroup { cameraWindowPreview = preview }).AddChild(preview);
        Radial = new XUiC_Radial { xui = ui.xui };
    }

    private static T AddGroup<T>(LocalPlayerUI ui, string id, T controller) where T : XUiController
    {
        XUiWindowGroup group = new XUiWindowGroup { Id = id, Controller = controller };
        controller.xui = ui.xui;
        controller.windowGroup = group;
        ui.windowManager.Add(group);
        return controller;
    }

    /// <summary>A blank placeholder model with the child names of the turret's art.</summary>
    public static Transform CreatePlaceholderModel(Block block, Vector3i pos)
    {
        GameObject root = new GameObject(block.blockName);
        root.transform.position = pos.ToVector3() + new Vector3(0.5f, 0f, 0.5f);
        root.AddComponent<Animator>();
        Transform Child(Transform parent, string name, Vector3 local)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }
        Child(root.transform, "Disc", Vector3.zero);
        Transform yaw = Child(root.transform, "Rotate", Vector3.zero);
        Child(yaw, "playerPlatform", new Vector3(0f, 0f, -1f));
        Transform pitch = Child(yaw, "Pitch", new Vector3(0f, 1f, 0f));
        Child(pitch, "camera", new Vector3(0f, 0.25f, -0.3f));
        Child(pitch, "ik_right_hand", new Vector3(0.2f, 0f, -0.2f));
        Child(pitch, "ik_left_hand", new Vector3(-0.2f, 0f, -0.2f));
        Transform fire = Child(pitch, "FireController", new Vector3(0f, 0f, 0.3f));
        Child(fire, "Muzzle", new Vector3(0f, 0f, 0.8f));
        Child(fire, "Cone", Vector3.zero).localRotation = Quaternion.Euler(0f, 180f, 0f);
        Child(fire, "Laser", Vector3.zero);
        Child(fire, "ParticleSystemHeat", Vector3.zero).gameObject.AddComponent<Animator>();
        Child(fire, "ParticleSystemDamage", Vector3.zero).gameObject.AddComponent<Animator>();
        return root.transform;
    }

    public static TileEntityPoweredRangedTrap PlaceBlock(string name, Vector3i pos, bool powered = true)
    {
        Block block = Block.GetBlockByName(name);
        GameManager.Instance.World.SetBlock(pos, new BlockValue { type = block.blockID });
        TileEntityPoweredRangedTrap te = GameManager.Instance.World.GetTileEntity(pos) as TileEntityPoweredRangedTrap;
        if (te != null)
        {
            te.PowerSourceConnected = powered;
        }
        return te;
    }

    public static T Spawn<T>(string name, Vector3 position) where T : EntityAlive, new()
    {
        T entity = new GameObject(name).AddComponent<T>();
        entity.world = GameManager.Instance.World;
        entity.SetPosition(position);
        GameManager.Instance.World.Entities.Add(entity);
        return entity;
    }

    /// <summary>Opens the radial on a block, as holding Activate on it does.</summary>
    public static void OpenRadial(Vector3i pos)
    {
        Player.PlayerUI.playerInput.Activate.IsPressed = true;
        Radial.SetCurrentBlockData(GameManager.Instance.World, pos, GameManager.Instance.World.GetBlock(pos), Player);
        Radial.Open();
    }

    public static void OpenTrapWindow(Vector3i pos)
    {
        ((XUiC_PowerRangedTrapWindowGroup)((XUiWindowGroup)Player.PlayerUI.windowManager.GetWindow("powerrangedtrap")).Controller).tileEntity = GameManager.Instance.World.GetTileEntity(pos);
        Player.PlayerUI.windowManager.Open("powerrangedtrap", true);
    }

    /// <summary>Runs frames: UI, Update, tile entities, coroutines, LateUpdate, OnGUI, timers.</summary>
    public static void Step(int frames = 1, float dt = 1f / 60f)
    {
        for (int f = 0; f < frames; f++)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.time += dt;
            Player?.PlayerUI.windowManager.Update(dt);
            Radial?.Update(dt);
            Send("Update");
            foreach (Chunk chunk in GameManager.Instance.World.Chunks)
            {
                foreach (TileEntity te in new List<TileEntity>(chunk.GetTileEntities().list))
                {
                    (te as TileEntityPoweredRangedTrap)?.ClientUpdate();
                    (te as TileEntityPoweredBlock)?.UpdateTick(GameManager.Instance.World);
                }
            }
            foreach (Coroutine c in new List<Coroutine>(MonoBehaviour.Coroutines))
            {
                if (!c.Routine.MoveNext())
                {
                    MonoBehaviour.Coroutines.Remove(c);
                }
            }
            Send("LateUpdate");
            GUI.Draws.Clear();
            Event.current = new Event { type = EventType.Repaint };
            Send("OnGUI");
            Event.current = null;
            foreach ((float, Action) timer in timers.Where(t => t.Item1 <= Time.time).ToList())
            {
                timers.Remove(timer);
                timer.Item2();
            }
            Input.ButtonsDown.Clear();
        }
    }

    public static void RunFor(float seconds, float dt = 1f / 60f) => Step((int)MathF.Ceiling(seconds / dt), dt);

    private static void Send(string message)
    {
        foreach (GameObject root in new List<GameObject>(GameObject.Roots))
        {
            Send(root.transform, message);
        }
    }

    private static void Send(Transform t, string message)
    {
        if (!t.gameObject.activeSelf || t.gameObject.destroyed)
        {
            return;
        }
        foreach (Component c in new List<Component>(t.gameObject.Components))
        {
            if (c is MonoBehaviour mb && mb.enabled)
            {
                mb.Send(message);
            }
        }
        for (int i = 0; i < t.childCount; i++)
        {
            Send(t.GetChild(i), message);
        }
    }
}
