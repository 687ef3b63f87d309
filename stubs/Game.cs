// Stand-in for the host game's own classes that the plug-in calls (protos and their tables,
// the galaxy, planet factories, power and storage components, the UI classes the patches name).
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using UnityEngine;


public enum EObjectType { Entity = 0, Prebuild = 1 }
public enum EItemType { Unknown, Resource, Material, Component, Product, Logistics, Production, Decoration, Turret, Defense, DarkFog, Matrix }
public enum ERecipeType { None, Smelt, Chemical, Refine, Assemble, Particle, Exchange, PhotonStore, Fractionate, Research = 15 }
public enum ERuinType { None, Normal }

public class Proto
{
    public int ID;
    public string Name, SID, sid;
    /// <summary>The display name: the string registered for Name, else Name.</summary>
    public string name => Name != null && CommonAPI.Systems.ProtoRegistry.Strings.TryGetValue(Name, out var t) ? t[0] : Name;
}

/// <summary>A table of protos: dataArray in order, and lookup by id.</summary>
public class ProtoSet<T> where T : Proto
{
    public T[] dataArray = new T[0];
    readonly Dictionary<int, T> _byId = new Dictionary<int, T>();
    public T Select(int id) => _byId.TryGetValue(id, out var p) ? p : null;
    public virtual void OnAfterDeserialize()
    {
        _byId.Clear();
        foreach (var p in dataArray) if (p != null) _byId[p.ID] = p;
    }
    public void Add(T proto)
    {
        Array.Resize(ref dataArray, dataArray.Length + 1);
        dataArray[dataArray.Length - 1] = proto;
        OnAfterDeserialize();
    }
}

public class ItemProtoSet : ProtoSet<ItemProto> { }
public class RecipeProtoSet : ProtoSet<RecipeProto> { }
public class TechProtoSet : ProtoSet<TechProto> { }
public class ModelProtoSet : ProtoSet<ModelProto>
{
    /// <summary>Models by id: slot i holds the model whose ID is i.</summary>
    public ModelProto[] modelArray = new ModelProto[0];
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAfterDeserialize()
    {
        base.OnAfterDeserialize();
        int max = 0;
        foreach (var m in dataArray) if (m != null && m.ID > max) max = m.ID;
        modelArray = new ModelProto[max + 1];
        foreach (var m in dataArray) if (m != null) modelArray[m.ID] = m;
    }
}

public static class LDB
{
    public static ItemProtoSet items = new ItemProtoSet();
    public static RecipeProtoSet recipes = new RecipeProtoSet();
    public static ModelProtoSet models = new ModelProtoSet();
    public static TechProtoSet techs = new TechProtoSet();
}

public class ItemProto : Proto
{
    public EItemType Type;
    public int SubID, StackSize, Grade, ModelIndex, ModelCount, HpMax, GridIndex, BuildIndex, BuildMode, UnlockKey, PreTechOverride;
    public int[] Upgrades, DescFields;
    public bool IsEntity, CanBuild, BuildInGas;
    public string IconPath, Description;
    public int index;
    public PrefabDesc prefabDesc;
    public List<RecipeProto> recipes, makes;
    public TechProto preTech;
    Sprite _iconSprite;
    public Sprite iconSprite => _iconSprite;
    public static int[] powerGenIndex2Id = new int[0], powerConIndex2Id = new int[0];

    /// <summary>The recipes whose results hold this item.</summary>
    void FindRecipes()
    {
        recipes = new List<RecipeProto>();
        foreach (var r in LDB.recipes.dataArray) if (r?.Results != null && Array.IndexOf(r.Results, ID) >= 0) recipes.Add(r);
    }

    /// <summary>The first tech that unlocks a recipe making this item.</summary>
    public void FindPreTech()
    {
        preTech = null;
        foreach (var t in LDB.techs.dataArray)
            foreach (var r in t?.UnlockRecipes ?? new int[0])
                if (Array.IndexOf(LDB.recipes.Select(r)?.Results ?? new int[0], ID) >= 0) { preTech = t; return; }
    }

    /// <summary>Lists the items whose model is a power generator or consumer.</summary>
    public static void InitPowerFacilityIndices()
    {
        var gen = new List<int>(); var con = new List<int>();
        foreach (var it in LDB.items.dataArray)
        {
            var d = it?.prefabDesc;
            if (d == null) continue;
            if (d.isPowerGen || d.isPowerExchanger) gen.Add(it.ID);
            if (d.isPowerConsumer || d.isPowerExchanger) con.Add(it.ID);
        }
        powerGenIndex2Id = gen.ToArray(); powerConIndex2Id = con.ToArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Preload(int _index)
    {
        index = _index;
        var model = LDB.models.Select(ModelIndex);
        prefabDesc = model?.prefabDesc;
        FindRecipes();
        makes = new List<RecipeProto>();
        foreach (var r in LDB.recipes.dataArray) if (r?.Items != null && Array.IndexOf(r.Items, ID) >= 0) makes.Add(r);
    }
}

public class RecipeProto : Proto
{
    public ERecipeType Type;
    public int TimeSpend, GridIndex;
    public int[] Items, ItemCounts, Results, ResultCounts;
    public bool Handcraft, Explicit, NonProductive;
    public string Description, IconPath, IconTag;
    public int index;
    /// <summary>Execution data by recipe id, built by InitRecipeItems.</summary>
    public static Dictionary<int, RecipeProto> recipeExecuteData;
    public void Preload(int _index) => index = _index;
    public static void InitRecipeItems()
    {
        recipeExecuteData = new Dictionary<int, RecipeProto>();
        foreach (var r in LDB.recipes.dataArray) if (r != null) recipeExecuteData[r.ID] = r;
    }
}

public class TechProto : Proto
{
    public string Desc, Conclusion, IconPath, IconTag;
    public bool Published, IsHiddenTech, IsObsolete, IsLabTech, PreTechsMax;
    public int[] PreItem, PreTechs, PreTechsImplicit, PropertyOverrideItems, PropertyItemCounts, UnlockRecipes, UnlockFunctions, AddItems, AddItemCounts, Items, ItemPoints;
    public double[] UnlockValues;
    public int Level, MaxLevel;
    public long HashNeeded, LevelCoef1, LevelCoef2;
    public Vector2 Position;
    public int page;
    public TechProto[] preTechArray, postTechArray;
    Sprite _iconSprite;
    public Sprite iconSprite => _iconSprite;

    /// <summary>Hash a level needs: HashNeeded below the first level step, then rising by the coefficients.</summary>
    public long GetHashNeeded(int level)
    {
        if (level <= Level || LevelCoef1 == 0 && LevelCoef2 == 0) return HashNeeded;
        long n = level - Level;
        return HashNeeded + LevelCoef1 * n + LevelCoef2 * n * n;
    }

    /// <summary>Page 1 is the upgrade page, where the levelled techs stand.</summary>
    public void Preload() => page = MaxLevel > 1 ? 1 : 0;

    /// <summary>Links each tech to the ones it comes after.</summary>
    public void Preload2()
    {
        var pre = new List<TechProto>();
        foreach (var id in PreTechs ?? new int[0]) { var t = LDB.techs.Select(id); if (t != null) pre.Add(t); }
        preTechArray = pre.ToArray();
        foreach (var t in preTechArray)
            if (t.postTechArray == null || Array.IndexOf(t.postTechArray, this) < 0)
            {
                var post = new List<TechProto>(t.postTechArray ?? new TechProto[0]) { this };
                t.postTechArray = post.ToArray();
            }
    }
}

public class ModelProto : Proto
{
    public string OverrideName, PrefabPath;
    public EObjectType ObjectType;
    public int RendererType, RotSymmetry, HpMax, HpUpgrade, HpRecover, RuinId, RuinCount, RuinLifeTime;
    public ERuinType RuinType;
    public PrefabDesc prefabDesc;
    public Bounds meshBounds;
    public static int maxModelIndex;
    public static void InitMaxModelIndex() { maxModelIndex = 0; foreach (var m in LDB.models.dataArray) if (m != null && m.ID > maxModelIndex) maxModelIndex = m.ID; }
    public static void InitModelIndices() => LDB.models.OnAfterDeserialize();
    public static void InitModelOrders() { }

    /// <summary>
    /// Empty here, unlike the game, where a model's Preload loads its prefab and builds its
    /// PrefabDesc; in this stub prefabDesc is whatever the host assigned.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Preload() { }
}

public static class IconSet
{
    /// <summary>
    /// Empty here; the game builds its icon textures in this call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Create() { }
}

/// <summary>The game's loading sequence: tables (with LDBTool's protos), preloads, then its end.</summary>
public class VFPreload
{
    /// <summary>
    /// Everything runs at once in one call, LDBTool's queued protos first; the game spreads its
    /// loading over many frames.
    /// </summary>
    public void LoadAll()
    {
        xiaoye97.LDBTool.AddQueued();
        foreach (var m in LDB.models.dataArray) m.Preload();
        for (int i = 0; i < LDB.items.dataArray.Length; i++) LDB.items.dataArray[i].Preload(i);
        foreach (var t in LDB.techs.dataArray) { t.Preload(); t.Preload2(); }
        IconSet.Create();
        UIBuildMenu.StaticLoad();
        InvokeOnLoadWorkEnded();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeOnLoadWorkEnded() { }
}


public class VertaBuffer { }

public class PrefabDesc
{
    public int modelIndex;
    public GameObject prefab;
    public Mesh mesh;
    public int lodCount, startInstCapacity, batchCapacity, castShadow, recvShadow, storageCol, storageRow, emptyId, fullId;
    public Mesh[] lodMeshes;
    public Material[] materials;
    public Material[][] lodMaterials, lodBlueprintMaterials;
    public bool[][] lodSubmeshIgnores;
    public VertaBuffer[] lodVertas;
    public float[] lodDistances;
    public float cullingHeight, powerConnectDistance, powerCoverRadius, roughRadius, roughHeight, roughWidth, barWidth, barHeight;
    public bool isPowerExchanger, isPowerNode, isPowerGen, isPowerConsumer, isStorage, dragBuild;
    public long exchangeEnergyPerTick, maxExcEnergy;
    public Vector3 powerPoint, buildingGizmoCenter, buildingGizmoExt;
    public Vector2 blueprintBoxSize;
    public Pose[] portPoses = new Pose[0];
    public PrefabDesc(int modelIndex, GameObject prefab) { this.modelIndex = modelIndex; this.prefab = prefab; }
}

public class MeshData { public Mesh mesh; public Material[] materials; }
public class LODModelDesc : Component { public MeshData[] lodMeshDatas; }

// ---- the game world: galaxy, planets, factories and their components ----

public class GameDesc { public bool isSandboxMode; }

public class StarData { public int id, index; public string displayName; public PlanetData[] planets = new PlanetData[0]; }

public class PlanetData
{
    public int id;
    public string displayName;
    public StarData star;
    /// <summary>Null while the planet is not loaded.</summary>
    public PlanetFactory factory;
    public GameObject gameObject;
}

public class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public PlanetData PlanetById(int planetId)
    {
        foreach (var s in stars) foreach (var p in s.planets) if (p.id == planetId) return p;
        return null;
    }
}

public class GameData
{
    public GameDesc gameDesc = new GameDesc();
    public GalaxyData galaxy = new GalaxyData();
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
}

public struct TechState
{
    public bool unlocked;
    public int curLevel, maxLevel;
    public long hashUploaded, hashNeeded;
    public int uPointPerHash;
    public TechState(bool unlocked, int curLevel, int maxLevel, long hashUploaded, long hashNeeded, int uPointPerHash)
    {
        this.unlocked = unlocked; this.curLevel = curLevel; this.maxLevel = maxLevel;
        this.hashUploaded = hashUploaded; this.hashNeeded = hashNeeded; this.uPointPerHash = uPointPerHash;
    }
}

public class GameHistoryData
{
    public Dictionary<int, TechState> techStates = new Dictionary<int, TechState>();
    public readonly List<int> techQueue = new List<int>();
    public int currentTech => techQueue.Count > 0 ? techQueue[0] : 0;
    public bool EnqueueTech(int techId)
    {
        if (techQueue.Contains(techId)) return false;
        techQueue.Add(techId);
        return true;
    }
}

public class Player
{
    public StorageComponent package = new StorageComponent(120);
    public PlanetFactory factory => GameMain.localPlanet?.factory;
}

public static class GameMain
{
    /// <summary>The open save; null on the main menu.</summary>
    public static GameData data;
    public static GameHistoryData history;
    public static PlanetData localPlanet;
    public static Player mainPlayer;
    public static bool sandboxToolsEnabled;
}

public struct EntityData
{
    public int id, protoId, modelIndex, powerExcId, storageId, beltId;
    public Vector3 pos;
    public Quaternion rot;
    /// <summary>
    /// Reads only these few fields, with no rotation or other component ids, unlike the game's full
    /// entity record.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(System.IO.Stream s, System.IO.BinaryReader r)
    {
        id = r.ReadInt32(); protoId = r.ReadInt16(); modelIndex = r.ReadInt16();
        powerExcId = r.ReadInt32(); storageId = r.ReadInt32();
        pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}

public class BlueprintBuilding
{
    public int itemId, modelIndex;
    /// <summary>
    /// Reads just two 16-bit ids, far less than the game's blueprint building record.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Import(System.IO.BinaryReader r) { itemId = r.ReadInt16(); modelIndex = r.ReadInt16(); }
}

public struct AnimData { public float time, prepare_length, power; public uint state; }

public struct PowerExchangerComponent
{
    public int id, entityId, networkId;
    public short emptyCount, fullCount, emptyInc, fullInc;
    public int emptyId, fullId;
    public int belt0, belt1, belt2, belt3;
    public float targetState, state;
    public long energyPerTick, currPoolEnergy, maxPoolEnergy, currEnergyPerTick;
    /// <summary>
    /// Empty here; in the game this moves charged and empty accumulators between the exchanger and
    /// its belts.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeltUpdate(PlanetFactory planetFactory) { }
}

public class PowerNetwork
{
    public int id;
    /// <summary>What the network's generators give and its consumers ask, per tick (set by the host).</summary>
    public long generation, demand;
    public long energyCapacity, energyRequired, energyServed, energyStored, energyAccumulated, energyExchanged, energyExport;
    public double consumerRatio;
}

public class PowerSystem
{
    public PlanetFactory factory;
    public PowerExchangerComponent[] excPool = new PowerExchangerComponent[1];
    public PowerNetwork[] netPool = new PowerNetwork[1];
    public PowerSystem(PlanetFactory factory) { this.factory = factory; }
    /// <summary>One power tick: exchangers charging (state 1) take the network's surplus into their
    /// pool, discharging ones (state -1) cover its shortfall, each up to energyPerTick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long time, bool isActive, bool isMultithreadMode = false, int threadOrdinal = -1)
    {
        // The game sums its generators and consumers each tick; this stub instead uses each
        // network's host-set generation and demand, moves only exchanger energy in exchanger index
        // order, and ignores time, isActive and the thread arguments.
        for (int n = 1; n < netPool.Length; n++)
        {
            var net = netPool[n];
            if (net == null) continue;
            long surplus = net.generation - net.demand, exchanged = 0, stored = 0;
            for (int i = 1; i < excPool.Length; i++)
            {
                ref var exc = ref excPool[i];
                if (exc.id != i || exc.networkId != n) continue;
                long e = 0;
                if (exc.state > 0 && surplus > 0) e = Math.Min(Math.Min(exc.energyPerTick, surplus), exc.maxPoolEnergy - exc.currPoolEnergy);
                else if (exc.state < 0 && surplus < 0) e = -Math.Min(Math.Min(exc.energyPerTick, -surplus), exc.currPoolEnergy);
                exc.currPoolEnergy += e;
                exc.currEnergyPerTick = e;
                surplus -= e; exchanged += e; stored += exc.currPoolEnergy;
            }
            net.energyCapacity = net.generation;
            net.energyRequired = net.demand;
            net.energyExchanged = exchanged;
            net.energyStored = stored;
            net.energyServed = Math.Min(net.demand, net.generation + Math.Max(0, -exchanged));
            net.consumerRatio = net.demand > 0 ? (double)net.energyServed / net.demand : 1.0;
        }
    }
}

public struct StorageGrid { public int itemId, filter, count, inc, stackSize; }

public class StorageComponent
{
    public int id, entityId, size;
    public StorageGrid[] grids;
    public bool changed;
    public event Action onStorageChange;
    public StorageComponent(int size) { SetSize(size); }
    public void SetSize(int newSize)
    {
        var g = new StorageGrid[newSize];
        if (grids != null) Array.Copy(grids, g, Math.Min(newSize, grids.Length));
        grids = g; size = newSize;
    }
    public void NotifyStorageChange() => onStorageChange?.Invoke();
    static int StackOf(int itemId) => LDB.items.Select(itemId)?.StackSize ?? 1000;

    /// <summary>Adds up to count items into matching then empty grids, with their share of inc; returns how many went in.</summary>
    public int AddItem(int itemId, int count, int inc, out int remainInc, bool useBan = false)
    {
        int left = count, stack = StackOf(itemId), incLeft = inc;
        for (int pass = 0; pass < 2 && left > 0; pass++)
            for (int i = 0; i < size && left > 0; i++)
            {
                ref var g = ref grids[i];
                if (pass == 0 ? g.itemId != itemId : g.itemId != 0 || g.filter != 0 && g.filter != itemId) continue;
                int room = stack - g.count;
                if (room <= 0) continue;
                int n = Math.Min(room, left), gi = (int)((long)incLeft * n / left);
                g.itemId = itemId; g.stackSize = stack; g.count += n; g.inc += gi; incLeft -= gi; left -= n;
            }
        int added = count - left;
        remainInc = incLeft;
        if (added > 0) { changed = true; NotifyStorageChange(); }
        return added;
    }

    public int GetItemCount(int itemId) { int n = 0; for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) n += grids[i].count; return n; }

    /// <summary>Takes up to count items; returns how many came out.</summary>
    public int TakeItem(int itemId, int count, out int inc)
    {
        inc = 0;
        int left = count;
        for (int i = size - 1; i >= 0 && left > 0; i--)
        {
            ref var g = ref grids[i];
            if (g.itemId != itemId) continue;
            int n = Math.Min(g.count, left), gi = (int)((long)g.inc * n / g.count);
            g.count -= n; g.inc -= gi; inc += gi; left -= n;
            if (g.count == 0) { g.itemId = g.filter; }
        }
        if (left < count) { changed = true; NotifyStorageChange(); }
        return count - left;
    }
}

public class FactoryStorage { public StorageComponent[] storagePool = new StorageComponent[1]; }

public struct BeltComponent { public int id, segPathId; }

/// <summary>Belts: each belt holds a queue of cargo, from its head (input) to its rear (output).</summary>
public class CargoTraffic
{
    public BeltComponent[] beltPool = new BeltComponent[1];
    public readonly Dictionary<int, List<(int itemId, byte stack, byte inc)>> cargo = new Dictionary<int, List<(int, byte, byte)>>();
    List<(int itemId, byte stack, byte inc)> Of(int beltId) { if (!cargo.TryGetValue(beltId, out var l)) cargo[beltId] = l = new List<(int, byte, byte)>(); return l; }
    public int GetItemIdAtRear(int beltId) { var l = Of(beltId); return l.Count > 0 ? l[0].itemId : 0; }
    /// <summary>
    /// needs is ignored here and cargo is a plain list per belt; the game's version also refuses
    /// cargo not listed in needs and works on cargo paths.
    /// </summary>
    public int TryPickItemAtRear(int beltId, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = inc = 0;
        var l = Of(beltId);
        if (l.Count == 0 || filter != 0 && l[0].itemId != filter) return 0;
        var c = l[0]; l.RemoveAt(0);
        stack = c.stack; inc = c.inc;
        return c.itemId;
    }
    /// <summary>
    /// Always succeeds here; the game's insert fails when the belt's head has no room.
    /// </summary>
    public bool TryInsertItemAtHead(int beltId, int itemId, byte stack, byte inc) { Of(beltId).Add((itemId, stack, inc)); return true; }
}

public class PlanetFactory
{
    public PlanetData planet;
    public EntityData[] entityPool = new EntityData[1];
    public AnimData[] entityAnimPool = new AnimData[1];
    public int entityCursor = 1;
    public PowerSystem powerSystem;
    public FactoryStorage factoryStorage = new FactoryStorage();
    public CargoTraffic cargoTraffic = new CargoTraffic();
    /// <summary>Belt links by (entity, slot): (isOutput, other object id, other slot).</summary>
    public readonly Dictionary<(int, int), (bool isOutput, int otherId, int otherSlot)> conns = new Dictionary<(int, int), (bool, int, int)>();
    public PlanetFactory(PlanetData planet) { this.planet = planet; powerSystem = new PowerSystem(this); }
    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot)
    {
        conns.TryGetValue((objId, slot), out var c);
        isOutput = c.isOutput; otherObjId = c.otherId; otherSlot = c.otherSlot;
    }
}

public class SpaceSector { }

public class SkillSystem
{
    /// <summary>
    /// Empty here; the game's constructor sets up its skill pools.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkillSystem(SpaceSector sector) { }
}

// ---- the game's UI classes that the plug-in patches or reads ----

public class ManualBehaviour : MonoBehaviour
{
    public bool active;
    public RectTransform rectTransform => transform as RectTransform;
    public void _Open() => active = true;
    public void _Close() => active = false;
}

/// <summary>The game's button: onClick passes the button's data value.</summary>
public class UIButton : MonoBehaviour
{
    public int data;
    public event Action<int> onClick;
    public void Click() => onClick?.Invoke(data);
}

public class UIPowerExchangerWindow : ManualBehaviour
{
    public int exchangerId;
    public UnityEngine.UI.Text titleText;
    public UnityEngine.UI.Image emptyIcon;
    public UnityEngine.UI.Image[] progressImages = new UnityEngine.UI.Image[0];
    public UIButton emptyUIButton, fullUIButton, exchangerMode1UIButton;
    public Color powerNormalColor, powerLowColor, marqueeOffColor, mode1TapColor, mode2TapColor, mode3TapColor;
}

public class UIGame : MonoBehaviour
{
    public UIPowerExchangerWindow exchangerWindow;
    public ManualBehaviour inventoryWindow, techTree;

    /// <summary>The player inspects an object: an entity with an exchanger opens the exchanger window.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerInspecteeChange(EObjectType objType, int objId)
    {
        // Only the exchanger window is handled here; the game's handler opens the window that fits
        // whatever is inspected.
        var f = GameMain.localPlanet?.factory;
        if (objType != EObjectType.Entity || f == null || objId <= 0 || objId >= f.entityPool.Length) return;
        int excId = f.entityPool[objId].powerExcId;
        if (excId <= 0) return;
        exchangerWindow.exchangerId = excId;
        OpenExchangerWindow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenExchangerWindow() => exchangerWindow._Open();
    /// <summary>
    /// Closes only the exchanger window, where the game closes every function window.
    /// </summary>
    public void ShutAllFunctionWindow() => exchangerWindow?._Close();
    public void ShutPlayerInventory() => inventoryWindow?._Close();
}

public class Canvas : Behaviour { }

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;
    public Canvas overlayCanvas;
    /// <summary>
    /// Empty here, though the game drives its whole UI's per-frame update through it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void _OnUpdate() { }
}

/// <summary>Short messages shown to the player; the last ones are kept.</summary>
public static class UIRealtimeTip
{
    public static readonly List<string> Shown = new List<string>();
    /// <summary>
    /// Only records the text and ignores sound; the game shows the tip on screen.
    /// </summary>
    public static int Popup(string tip, bool sound = true) { Shown.Add(tip); return Shown.Count; }
}

public class UIReplicatorWindow : ManualBehaviour
{
    RecipeProto selectedRecipe;
    public void SelectRecipe(RecipeProto recipe) { selectedRecipe = recipe; OnSelectedRecipeChange(true); }

    /// <summary>Lists what makes the result and each ingredient, as the window's recipe tree does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnSelectedRecipeChange(bool highlight)
    {
        if (selectedRecipe == null) return;
        foreach (var id in selectedRecipe.Items) _ = LDB.items.Select(id).recipes.Count + LDB.items.Select(id).makes.Count;
    }
}

public class UIBuildMenu : ManualBehaviour
{
    /// <summary>Build bar items by [page, slot], from each item's BuildIndex (page * 100 + slot).</summary>
    static ItemProto[,] protos;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StaticLoad()
    {
        protos = new ItemProto[16, 13];
        foreach (var it in LDB.items.dataArray)
        {
            if (it == null || it.BuildIndex <= 0) continue;
            int page = it.BuildIndex / 100, slot = it.BuildIndex % 100;
            if (page < 16 && slot < 13) protos[page, slot] = it;
        }
    }
}

public class DeliveryPackage
{
    public int rowCount, colCount;
    public StorageGrid[] grids;
    public int[] _pos2index;
    /// <summary>Position i of a rowCount x colCount panel maps to its grid, right-aligned in rows of 5.</summary>
    public void RecalcIndexMaps()
    {
        _pos2index = new int[rowCount * colCount];
        for (int i = 0; i < _pos2index.Length; i++) _pos2index[i] = (i / colCount + 1) * 5 - (colCount - i % colCount);
    }
}

public class UIPlayerDeliveryPanel : ManualBehaviour
{
    public DeliveryPackage deliveryPackage;
    int[] _index_box2player;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeliveryPackageSizeChanged() { for (int i = 0; i < deliveryPackage.rowCount * deliveryPackage.colCount; i++) _ = deliveryPackage.grids[_index_box2player[i]]; }
}
