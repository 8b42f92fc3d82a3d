/*
 * Stand-in for the game host's world: blocks and their properties, multi-block cells, chunks with
 * tile entities and block models, land claims, items and the player's inventory. Results are
 * computed from the state that the host and the mod put in; nothing is canned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public struct Vector3i : IEquatable<Vector3i>
{
    public int x, y, z;
    public Vector3i(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3i operator +(Vector3i a, Vector3i b) => new Vector3i(a.x + b.x, a.y + b.y, a.z + b.z);
    public Vector3 ToVector3() => new Vector3(x, y, z);
    public bool Equals(Vector3i o) => x == o.x && y == o.y && z == o.z;
    public override bool Equals(object o) => o is Vector3i v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => $"{x}, {y}, {z}";
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class GameUtils
{
    public static Transform FindDeepChild(Transform parent, string name) => parent.FindInChilds(name);
}

public static class GameObjectExtensions
{
    public static T GetOrAddComponent<T>(this GameObject go) where T : Component, new() => go.GetComponent<T>() ?? go.AddComponent<T>();
}

public class DictionaryList<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public readonly List<TValue> list = new List<TValue>();

    public void Set(TKey key, TValue value)
    {
        Remove(key);
        dict[key] = value;
        list.Add(value);
    }

    public void Remove(TKey key)
    {
        if (dict.Remove(key, out TValue old))
        {
            list.Remove(old);
        }
    }
}

public class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public string GetString(string key) => Values.TryGetValue(key, out string v) ? v : string.Empty;
    public int GetInt(string key) => Values.TryGetValue(key, out string v) ? int.Parse(v, CultureInfo.InvariantCulture) : 0;
    public float GetFloat(string key) => Values.TryGetValue(key, out string v) ? float.Parse(v, CultureInfo.InvariantCulture) : 0f;
    public bool GetBool(string key) => Values.TryGetValue(key, out string v) && bool.Parse(v);
}

public class MaterialBlock
{
    public string id;
    public float MaxIncomingDamage = float.MaxValue;
}

/// <summary>Cells of a multi-block, as offsets from its parent cell.</summary>
public class MultiBlockArray
{
    public readonly List<Vector3i> Offsets = new List<Vector3i>();
    public Vector3i GetParentPos(Vector3i childPos, BlockValue childValue) => new Vector3i(childPos.x - childValue.parentx, childPos.y - childValue.parenty, childPos.z - childValue.parentz);
}

public struct BlockValue
{
    public static readonly BlockValue Air = new BlockValue();
    public int type;
    public byte meta;
    public int damage;
    public bool ischild;
    public int parentx, parenty, parentz;
    public Block Block => Block.list[type];
    public bool isair => type == 0;
}

public struct BlockValueRef
{
    public Vector3i pos;
    public BlockValueRef(Vector3i pos) { this.pos = pos; }
}

public struct BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;
    public BlockActivationCommand(string text, string icon, bool enabled) { this.text = text; this.icon = icon; this.enabled = enabled; }
}

public class BlockEntityData
{
    public Transform transform;
}

public class Block
{
    public static readonly List<Block> list = new List<Block> { new Block { blockName = "air" } };
    public int blockID;
    public string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public MaterialBlock blockMaterial = new MaterialBlock();
    public MultiBlockArray multiBlockPos;
    public bool HasTileEntity;
    public int MaxDamage = 100;
    public float TakeDelay;

    public static Block GetBlockByName(string name) => list.Find(b => b.blockName == name);

    /// <summary>Reads the common properties once the block's XML has been loaded.</summary>
    public virtual void Init()
    {
        if (Properties.Values.ContainsKey("MaxDamage"))
        {
            MaxDamage = Properties.GetInt("MaxDamage");
        }
        TakeDelay = Properties.Values.ContainsKey("TakeDelay") ? Properties.GetFloat("TakeDelay") : 0f;
        // Only the second value of MultiBlockDim is read here, which gives a one-wide column of
        // cells rising from the parent cell, while the game's multi-blocks also span the first and
        // third dimensions.
        if (Properties.Values.TryGetValue("MultiBlockDim", out string dim))
        {
            string[] p = dim.Split(',');
            multiBlockPos = new MultiBlockArray();
            for (int y = 0; y < int.Parse(p[1]); y++)
            {
                multiBlockPos.Offsets.Add(new Vector3i(0, y, 0));
            }
        }
    }

    public virtual TileEntity CreateTileEntity() => null;
    public virtual void OnBlockEntityTransformBeforeActivated(WorldBase world, Vector3i blockPos, BlockValue blockValue, BlockEntityData ebcd) { }
    public virtual void OnBlockEntityTransformAfterActivated(WorldBase world, Vector3i blockPos, BlockValue blockValue, BlockEntityData ebcd) { }
    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase world, BlockValue blockValue, Vector3i blockPos, EntityAlive entityFocusing) => new BlockActivationCommand[0];
    public virtual bool OnBlockActivated(WorldBase world, Vector3i blockPos, BlockValue blockValue, EntityPlayerLocal player) => false;
    public virtual bool OnBlockActivated(string commandName, WorldBase world, Vector3i blockPos, BlockValue blockValue, EntityPlayerLocal player) => false;
    public virtual void OnBlockRemoved(WorldBase world, Chunk chunk, Vector3i blockPos, BlockValue blockValue) => ((World)world).RemoveBlockData(blockPos, blockValue);
    public virtual void OnBlockValueChanged(WorldBase world, Chunk chunk, Vector3i blockPos, BlockValue oldBlockValue, BlockValue newBlockValue) { }

    /// <summary>Adds damage; at MaxDamage the block is destroyed. Returns the new damage.</summary>
    public virtual int DamageBlock(WorldBase world, BlockValueRef blockRef, BlockValue blockValue, int damagePoints, int entityIdThatDamaged, object attackHitInfo, bool useHarvestTool, bool bypassMaxDamage)
    {
        blockValue.damage += damagePoints;
        GameHost.Report($"block {blockName} at {blockRef.pos} took {damagePoints} damage ({blockValue.damage}/{MaxDamage})");
        world.SetBlockRPC(blockRef.pos, blockValue.damage >= MaxDamage ? BlockValue.Air : blockValue);
        return blockValue.damage;
    }

    /// <summary>The timed pickup: after the delay in frame time, the block goes back to the player.</summary>
    protected void takeItemWithTimer(Vector3i blockPos, BlockValue blockValue, EntityAlive player, float delay)
    {
        GameHost.Report($"picking up {blockName} ({delay:0.#} s)");
        GameHost.After(delay, () =>
        {
            if (GameManager.Instance.World.GetBlock(blockPos).type != blockValue.type)
            {
                return;
            }
            GameManager.Instance.World.SetBlockRPC(blockPos, BlockValue.Air);
            ItemStack item = new ItemStack(ItemClass.GetItemClass(blockName, false).ToItemValue(), 1);
            ((EntityPlayerLocal)player).PlayerUI.xui.PlayerInventory.AddItem(item);
            GameHost.Report($"picked up {blockName}");
        });
    }
}

public class BlockPowered : Block { }

/// <summary>The game's ranged trap: a powered turret block whose model carries an auto-turret controller.</summary>
public class BlockRanged : BlockPowered
{
    public BlockRanged()
    {
        HasTileEntity = true;
    }

    public override TileEntity CreateTileEntity() => new TileEntityPoweredRangedTrap();

    public override void OnBlockEntityTransformAfterActivated(WorldBase world, Vector3i blockPos, BlockValue blockValue, BlockEntityData ebcd)
    {
        AutoTurretController controller = ebcd?.transform?.GetComponent<AutoTurretController>();
        if (controller != null && world.GetTileEntity(blockPos) is TileEntityPoweredRangedTrap te)
        {
            controller.TileEntity = te;
            controller.FireController.TileEntity = te;
            controller.FireController.atc = controller;
        }
    }
}

public class PersistentPlayerData
{
    public int EntityId;
}

public class LandClaim
{
    public Vector3i Position;
    public int Size = 41;
    public PersistentPlayerData Owner;
    public bool Contains(Vector3i p) => Math.Abs(p.x - Position.x) <= Size / 2 && Math.Abs(p.z - Position.z) <= Size / 2;
}

public class Chunk
{
    public readonly int X, Z;
    internal readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    internal readonly DictionaryList<Vector3i, TileEntity> tileEntities = new DictionaryList<Vector3i, TileEntity>();
    internal readonly Dictionary<Vector3i, BlockEntityData> blockEntities = new Dictionary<Vector3i, BlockEntityData>();
    public Chunk(int x, int z) { X = x; Z = z; }
    public TileEntity GetTileEntity(Vector3i localPos) => tileEntities.dict.TryGetValue(localPos, out TileEntity te) ? te : null;
    public DictionaryList<Vector3i, TileEntity> GetTileEntities() => tileEntities;
}

public abstract class WorldBase
{
    public abstract BlockValue GetBlock(Vector3i pos);
    public abstract TileEntity GetTileEntity(Vector3i pos);
    public abstract bool CanPlaceBlockAt(Vector3i pos, PersistentPlayerData player);
    public abstract bool IsMyLandProtectedBlock(Vector3i pos, PersistentPlayerData player);
    public abstract GameManager GetGameManager();
    public abstract void SetBlockRPC(Vector3i pos, BlockValue value);
}

public class World : WorldBase
{
    private readonly Dictionary<(int, int), Chunk> chunks = new Dictionary<(int, int), Chunk>();
    public readonly List<Entity> Entities = new List<Entity>();
    public readonly List<LandClaim> LandClaims = new List<LandClaim>();
    public EntityPlayerLocal LocalPlayer;

    public static int toChunkXZ(int v) => v >> 4;
    public static Vector3i toBlock(Vector3i pos) => new Vector3i(pos.x & 15, pos.y, pos.z & 15);

    public Chunk GetChunkSync(int x, int z) => chunks.TryGetValue((x, z), out Chunk c) ? c : null;

    public Chunk GetOrCreateChunk(Vector3i pos)
    {
        var key = (toChunkXZ(pos.x), toChunkXZ(pos.z));
        if (!chunks.TryGetValue(key, out Chunk c))
        {
            chunks[key] = c = new Chunk(key.Item1, key.Item2);
        }
        return c;
    }

    public IEnumerable<Chunk> Chunks => chunks.Values;

    public override BlockValue GetBlock(Vector3i pos) => GetChunkSync(toChunkXZ(pos.x), toChunkXZ(pos.z)) is Chunk c && c.blocks.TryGetValue(toBlock(pos), out BlockValue v) ? v : BlockValue.Air;
    public override TileEntity GetTileEntity(Vector3i pos) => GetChunkSync(toChunkXZ(pos.x), toChunkXZ(pos.z))?.GetTileEntity(toBlock(pos));
    public BlockEntityData GetBlockEntity(Vector3i pos) => GetChunkSync(toChunkXZ(pos.x), toChunkXZ(pos.z)) is Chunk c && c.blockEntities.TryGetValue(toBlock(pos), out BlockEntityData d) ? d : null;

    /// <summary>Placing is allowed unless another player's land claim covers the position.</summary>
    public override bool CanPlaceBlockAt(Vector3i pos, PersistentPlayerData player) => !LandClaims.Exists(c => c.Owner != player && c.Contains(pos));
    public override bool IsMyLandProtectedBlock(Vector3i pos, PersistentPlayerData player) => LandClaims.Exists(c => c.Owner == player && c.Contains(pos));
    public override GameManager GetGameManager() => GameManager.Instance;
    public Entity GetEntity(int id) => Entities.Find(e => e.entityId == id);
    public EntityPlayerLocal GetPrimaryPlayer() => LocalPlayer;

    public override void SetBlockRPC(Vector3i pos, BlockValue value) => SetBlock(pos, value);

    /// <summary>
    /// Sets a cell. The same block type gets OnBlockValueChanged; otherwise the old block is
    /// removed (with its child cells) and the new one placed, with its tile entity and model.
    /// </summary>
    public void SetBlock(Vector3i pos, BlockValue value)
    {
        Chunk chunk = GetOrCreateChunk(pos);
        BlockValue old = GetBlock(pos);
        if (!old.isair && old.type == value.type && !value.ischild)
        {
            chunk.blocks[toBlock(pos)] = value;
            if (GetTileEntity(pos) is TileEntity te)
            {
                te.blockValue = value;
            }
            value.Block.OnBlockValueChanged(this, chunk, pos, old, value);
            return;
        }
        if (!old.isair)
        {
            Vector3i parentPos = old.ischild ? old.Block.multiBlockPos.GetParentPos(pos, old) : pos;
            BlockValue parent = GetBlock(parentPos);
            parent.Block.OnBlockRemoved(this, GetOrCreateChunk(parentPos), parentPos, parent);
        }
        if (value.isair)
        {
            return;
        }
        Block block = value.Block;
        foreach (Vector3i offset in block.multiBlockPos?.Offsets ?? new List<Vector3i> { new Vector3i() })
        {
            BlockValue cell = value;
            cell.ischild = offset.y != 0 || offset.x != 0 || offset.z != 0;
            (cell.parentx, cell.parenty, cell.parentz) = (offset.x, offset.y, offset.z);
            GetOrCreateChunk(pos + offset).blocks[toBlock(pos + offset)] = cell;
        }
        if (block.HasTileEntity)
        {
            TileEntity te = block.CreateTileEntity();
            te.blockValue = value;
            te.worldPos = pos;
            chunk.tileEntities.Set(toBlock(pos), te);
            BlockEntityData ebcd = new BlockEntityData { transform = GameHost.CreatePlaceholderModel(block, pos) };
            chunk.blockEntities[toBlock(pos)] = ebcd;
            block.OnBlockEntityTransformBeforeActivated(this, pos, value, ebcd);
            block.OnBlockEntityTransformAfterActivated(this, pos, value, ebcd);
        }
    }

    /// <summary>The base removal: clears the cells, tile entity and model of a block.</summary>
    internal void RemoveBlockData(Vector3i pos, BlockValue value)
    {
        foreach (Vector3i offset in value.Block.multiBlockPos?.Offsets ?? new List<Vector3i> { new Vector3i() })
        {
            GetOrCreateChunk(pos + offset).blocks.Remove(toBlock(pos + offset));
        }
        Chunk chunk = GetOrCreateChunk(pos);
        chunk.tileEntities.Remove(toBlock(pos));
        if (chunk.blockEntities.Remove(toBlock(pos), out BlockEntityData ebcd))
        {
            UnityEngine.Object.Destroy(ebcd.transform.gameObject);
        }
    }
}

public class ItemClass
{
    public static readonly List<ItemClass> list = new List<ItemClass> { new ItemClass { Name = "none" } };
    public string Name;
    public int Stacknumber = 1;
    public float EntityDamage;
    public float BlockDamage;
    public int Id;

    public static ItemClass Add(string name, int stack, float entityDamage = 0f, float blockDamage = 0f)
    {
        ItemClass item = new ItemClass { Name = name, Stacknumber = stack, EntityDamage = entityDamage, BlockDamage = blockDamage, Id = list.Count };
        list.Add(item);
        return item;
    }

    public static ItemClass GetItemClass(string name, bool caseInsensitive) => list.Find(i => string.Equals(i.Name, name, caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
    public string GetItemName() => Name;
    public string GetIconName() => Name;
    public ItemValue ToItemValue() => new ItemValue(Id);
}

public class ItemValue
{
    public int type;
    public ItemValue(int type = 0) { this.type = type; }
    public ItemClass ItemClass => type > 0 && type < ItemClass.list.Count ? ItemClass.list[type] : null;
    public ItemValue Clone() => new ItemValue(type);
}

public class ItemStack
{
    public ItemValue itemValue;
    public int count;
    public ItemStack() { itemValue = new ItemValue(); }
    public ItemStack(ItemValue itemValue, int count) { this.itemValue = itemValue; this.count = count; }
    public static ItemStack Empty => new ItemStack();
    public bool IsEmpty() => count <= 0 || itemValue == null || itemValue.type == 0;
    public ItemStack Clone() => new ItemStack(itemValue.Clone(), count);

    public static ItemStack[] CreateArray(int length)
    {
        ItemStack[] result = new ItemStack[length];
        for (int i = 0; i < length; i++)
        {
            result[i] = Empty;
        }
        return result;
    }

    /// <summary>Moves as much of the source as fits into the slots, leaving the rest in source.</summary>
    internal static bool StackInto(ItemStack[] slots, ItemStack source)
    {
        int max = source.itemValue.ItemClass.Stacknumber;
        for (int pass = 0; pass < 2 && source.count > 0; pass++)
        {
            for (int i = 0; i < slots.Length && source.count > 0; i++)
            {
                bool same = !slots[i].IsEmpty() && slots[i].itemValue.type == source.itemValue.type;
                if (pass == 0 ? !same : !slots[i].IsEmpty())
                {
                    continue;
                }
                if (pass == 1)
                {
                    slots[i] = new ItemStack(source.itemValue.Clone(), 0);
                }
                int moved = Math.Min(max - slots[i].count, source.count);
                slots[i].count += moved;
                source.count -= moved;
            }
        }
        return source.count == 0;
    }
}

/// <summary>The player's toolbelt; the last slot is the empty dummy slot used while attached.</summary>
public class Inventory
{
    public readonly ItemStack[] slots = ItemStack.CreateArray(11);
    public int holdingItemIdx;
    public int DUMMY_SLOT_IDX => slots.Length - 1;
    public int GetSlotCount() => slots.Length;
    public ItemStack holdingItemStack => slots[holdingItemIdx];
    public void SetHoldingItemIdxNoHolsterTime(int idx) => holdingItemIdx = idx;
    public void CallOnToolbeltChangedInternal() { }
}

public class XUiM_PlayerInventory
{
    public readonly ItemStack[] Bag = ItemStack.CreateArray(10);
    private readonly EntityPlayerLocal player;
    public XUiM_PlayerInventory(EntityPlayerLocal player) { this.player = player; }

    private IEnumerable<ItemStack[]> Areas()
    {
        yield return Bag;
        yield return player.inventory.slots;
    }

    public List<ItemStack> GetAllItemStacks()
    {
        List<ItemStack> result = new List<ItemStack>(Bag);
        for (int i = 0; i < player.inventory.DUMMY_SLOT_IDX; i++)
        {
            result.Add(player.inventory.slots[i]);
        }
        return result;
    }

    public bool AddItem(ItemStack stack)
    {
        ItemStack[] toolbelt = player.inventory.slots[..player.inventory.DUMMY_SLOT_IDX];
        bool done = ItemStack.StackInto(Bag, stack) || ItemStack.StackInto(toolbelt, stack);
        Array.Copy(toolbelt, player.inventory.slots, toolbelt.Length);
        return done;
    }

    public int CountItem(string name)
    {
        int n = 0;
        foreach (ItemStack s in GetAllItemStacks())
        {
            n += !s.IsEmpty() && s.itemValue.ItemClass.Name == name ? s.count : 0;
        }
        return n;
    }

    public void RemoveItem(ItemStack stack)
    {
        int left = stack.count;
        foreach (ItemStack[] area in Areas())
        {
            for (int i = 0; i < area.Length && left > 0; i++)
            {
                if (!area[i].IsEmpty() && area[i].itemValue.type == stack.itemValue.type)
                {
                    int take = Math.Min(left, area[i].count);
                    area[i].count -= take;
                    left -= take;
                    if (area[i].count == 0)
                    {
                        area[i] = ItemStack.Empty;
                    }
                }
            }
        }
    }

    public void DropItem(ItemStack stack)
    {
        GameManager.Instance.ItemDropServer(stack.Clone(), player.GetDropPosition(), Vector3.zero, player.entityId);
        stack.count = 0;
    }
}
