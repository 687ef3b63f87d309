// The host's part, from the stand-ins in stubs/: the game's tables, BepInEx loading the plug-in,
// the game's preload, an open save with a small galaxy, hubs built on its planets, and frames.
using System.IO;
using System.Linq;
using BepInEx;
using EnergyHub;
using UnityEngine;

public static class Host
{
    /// <summary>The hub building's item id, as the plug-in registers it.</summary>
    public const int HubItemId = 8000;
    public static Plugin Plugin;
    public static UIRoot Ui;

    /// <summary>The game's own items, recipe and tech, before any plug-in loads.</summary>
    public static void LoadGameTables()
    {
        LDB.items = new ItemProtoSet(); LDB.recipes = new RecipeProtoSet(); LDB.models = new ModelProtoSet(); LDB.techs = new TechProtoSet();
        (int id, string name)[] items = { (2209, "Energy Exchanger"), (2208, "Ray Receiver"), (2206, "Accumulator"), (1303, "Processor"),
            (6001, "Electromagnetic Matrix"), (6004, "Information Matrix"), (6005, "Graviton Matrix"), (1210, "Space Warper"), (1209, "Graviton Lens") };
        foreach (var (id, name) in items) LDB.items.Add(new ItemProto { ID = id, Name = name, StackSize = 1000, ModelIndex = id == 2209 ? 40 : 0, BuildIndex = id == 2206 ? 504 : id == 2209 ? 503 : 0 });
        var exchanger = new GameObject("energy-exchanger");
        var shader = Shader.Find("VF Shaders/Forward/PBR Standard Vertex Toggle");
        exchanger.AddComponent<LODModelDesc>().lodMeshDatas = new[] { new MeshData { mesh = new Mesh(), materials = new[] { new Material(shader) { name = "energy-exchanger" }, new Material(shader) { name = "energy-exchanger-glass" } } } };
        Resources.Add("Entities/Prefabs/energy-exchanger", exchanger);
        for (int m = 1; m <= 640; m++)
            LDB.models.Add(new ModelProto { ID = m, Name = "model " + m, prefabDesc = m == 40 ? new PrefabDesc(40, exchanger) { isPowerExchanger = true } : null });
        LDB.recipes.Add(new RecipeProto { ID = 70, Name = "Energy Exchanger", Items = new[] { 2206 }, ItemCounts = new[] { 40 }, Results = new[] { 2209 }, ResultCounts = new[] { 1 } });
        LDB.techs.Add(new TechProto { ID = 1512, Name = "Energy Exchanger", UnlockRecipes = new[] { 70 }, PreTechs = new int[0], HashNeeded = 72000, Position = new Vector2(33, -11) });
        Ui = new GameObject("UI Root").AddComponent<UIRoot>();
        UIRoot.instance = Ui;
        Ui.overlayCanvas = new GameObject("Overlay Canvas").AddComponent<Canvas>();
        Ui.uiGame = new GameObject("Game UI").AddComponent<UIGame>();
        var exchWindow = Ui.uiGame.exchangerWindow = new GameObject("Exchanger Window", typeof(RectTransform)).AddComponent<UIPowerExchangerWindow>();
        // The parts of the game's exchanger window that the hub window takes its look from (blank sprites).
        var panel = exchWindow.gameObject.AddComponent<UnityEngine.UI.Image>();
        panel.rectTransform.sizeDelta = new Vector2(600, 500);
        (panel.sprite, panel.color) = (BlankSprite("ui-panel"), new Color(0.05f, 0.08f, 0.11f, 0.96f));
        var close = new GameObject("close-btn", typeof(RectTransform), typeof(UIButton), typeof(UnityEngine.UI.Image));
        ((RectTransform)close.transform).sizeDelta = new Vector2(30, 30);
        close.GetComponent<UnityEngine.UI.Image>().sprite = BlankSprite("ui-close");
        close.transform.SetParent(exchWindow.transform);
        new GameObject("x", typeof(RectTransform), typeof(UnityEngine.UI.Image)).transform.SetParent(close.transform);
        close.transform.GetChild(0).GetComponent<UnityEngine.UI.Image>().sprite = BlankSprite("ui-close-x");
        Ui.uiGame.inventoryWindow = new GameObject("Inventory").AddComponent<ManualBehaviour>();
        Ui.uiGame.techTree = new GameObject("Tech Tree").AddComponent<ManualBehaviour>();
    }

    static Sprite BlankSprite(string name)
    {
        var sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        sprite.name = name;
        return sprite;
    }

    /// <summary>BepInEx loads the plug-in: a GameObject with Plugin added, so Awake runs.</summary>
    public static Plugin LoadPlugin(string configDir)
    {
        Paths.ConfigPath = configDir;
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return Plugin;
    }

    /// <summary>The game's preload ends: LDBTool's protos join the tables and its event fires.</summary>
    public static void EndPreload() => new VFPreload().LoadAll();

    /// <summary>A save opens: one planet per star, each with a factory and a power network.</summary>
    public static PlanetData[] OpenSave(int stars, long generation, long demand, int planetsPerStar = 1)
    {
        crecheng.DSPModSave.DSPModSave.IntoOtherSave();
        GameMain.data = new GameData();
        GameMain.history = new GameHistoryData();
        GameMain.mainPlayer = new Player();
        var planets = new PlanetData[stars * planetsPerStar];
        GameMain.data.galaxy.stars = new StarData[stars];
        for (int s = 0; s < stars; s++)
        {
            var star = new StarData { id = s + 1, index = s, displayName = "Star " + (s + 1), planets = new PlanetData[planetsPerStar] };
            for (int k = 0; k < planetsPerStar; k++)
            {
                var planet = new PlanetData { id = (s + 1) * 100 + k + 1, star = star, displayName = $"Planet {s + 1}-{k + 1}", gameObject = new GameObject("Planet") };
                planet.factory = new PlanetFactory(planet);
                planet.factory.powerSystem.netPool = new[] { null, new PowerNetwork { id = 1, generation = generation, demand = demand } };
                star.planets[k] = planets[s * planetsPerStar + k] = planet;
            }
            GameMain.data.galaxy.stars[s] = star;
        }
        GameMain.data.factories = System.Array.ConvertAll(planets, p => p.factory);
        GameMain.data.factoryCount = planets.Length;
        GameMain.localPlanet = planets[0];
        return planets;
    }

    /// <summary>Builds a hub entity on a planet: its exchanger on network 1 and its storage.</summary>
    public static int BuildHub(PlanetData planet, Vector3 pos)
    {
        var f = planet.factory;
        int eid = f.entityCursor++;
        if (eid >= f.entityPool.Length) { System.Array.Resize(ref f.entityPool, eid + 1); System.Array.Resize(ref f.entityAnimPool, eid + 1); }
        var ps = f.powerSystem;
        int excId = ps.excPool.Length;
        System.Array.Resize(ref ps.excPool, excId + 1);
        ps.excPool[excId] = new PowerExchangerComponent { id = excId, entityId = eid, networkId = 1 };
        var pool = f.factoryStorage.storagePool;
        int stgId = pool.Length;
        System.Array.Resize(ref f.factoryStorage.storagePool, stgId + 1);
        f.factoryStorage.storagePool[stgId] = new StorageComponent(84) { id = stgId, entityId = eid };
        f.entityPool[eid] = new EntityData { id = eid, protoId = HubItemId, modelIndex = LDB.items.Select(HubItemId).ModelIndex, powerExcId = excId, storageId = stgId, pos = pos, rot = Quaternion.identity };
        return eid;
    }

    /// <summary>Puts items in a hub's storage.</summary>
    public static void Stock(PlanetData planet, int eid, int itemId, int count)
    {
        var f = planet.factory;
        f.factoryStorage.storagePool[f.entityPool[eid].storageId].AddItem(itemId, count, 0, out _);
    }

    /// <summary>One frame: the game's power ticks on every loaded planet, then every Update (the plug-in's first).</summary>
    public static void Frame()
    {
        Time.frameCount++;
        Time.time += Time.deltaTime;
        foreach (var f in GameMain.data?.factories ?? new PlanetFactory[0])
            if (f != null && f.planet.factory == f) f.powerSystem.GameTick(Time.frameCount, true);
        Ui._OnUpdate();
        MonoBehaviour.UpdateAll();
    }

    /// <summary>The player clicks the active button of that name in the overlay UI.</summary>
    public static bool Click(string name)
    {
        var button = Ui.overlayCanvas.GetComponentsInChildren<UnityEngine.UI.Button>()
            .FirstOrDefault(b => b.gameObject.name == name && b.gameObject.activeInHierarchy);
        button?.onClick.Invoke();
        return button != null;
    }
}
