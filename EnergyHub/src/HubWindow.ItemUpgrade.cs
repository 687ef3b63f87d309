/*
 * Builds and drives one Unity UI console window for a single energy hub entity on the local
 * planet. OpenWindow creates the shared instance on first use (Create, then Skin.Load, then
 * Build), binds it to an entity and planet, and forces a Refresh. Build lays out every widget once
 * and leaves the window hidden. After that, Update re-reads hub, grid and storage data every 0.15
 * s and only rewrites text, colours, visibility and interactable flags. Button handlers call
 * HubManager to switch mode, connect peers, move items or upgrade, then force a Refresh. On
 * multiplayer clients each handler refuses with a popup, and ApplyClientReadOnly disables the
 * controls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EnergyHub
{
    /// <summary>
    /// 星际能量枢纽塔的控制台窗口（深蓝 + 青色强调色）。
    /// 严格遵守「建造与数据分离」：窗口只在用户点击时读写数据，绝不重建、不重置。
    /// </summary>
    public class HubWindow : MonoBehaviour
    {
        /// <summary>
        /// Window size in pixels. The bottom hint label at y 786 with height 44 ends at 830, inside
        /// H.
        /// </summary>
        private const float W = 640f;
        private const float H = 836f;
        // 对接终端列表一屏显示 5 行，多了就翻页（◀ ▶ + 1/3 页码），不再把窗口拉高。
        private const int PerPage = 5;
        /// <summary>
        /// Peer row i sits at RowY0 + RowStep·i, so the five rows start at 310, 350, 390, 430 and
        /// 470. The last row, RowH 36 tall, ends at 506, just above the separator at 510.
        /// </summary>
        private const float RowY0 = 310f;
        private const float RowStep = 40f;
        private const float RowH = 36f;

        /// <summary>
        /// CBar is the pool bar track and CLine the separators. CRow and CRowOn tint unconnected
        /// and connected peer rows. CViolet and COrange mark Send and Receive in the mode strip and
        /// the mode underlines.
        /// </summary>
        private static readonly Color CBar = new Color(0.1f, 0.16f, 0.21f, 1f);
        private static readonly Color CLine = new Color(0.2f, 0.34f, 0.44f, 0.9f);
        private static readonly Color CRow = new Color(0.09f, 0.14f, 0.19f, 0.55f);
        private static readonly Color CRowOn = new Color(0.14f, 0.3f, 0.38f, 0.85f);
        private static readonly Color COrange = new Color(1f, 0.65f, 0.28f);
        private static readonly Color CViolet = new Color(0.72f, 0.55f, 1f);

        /// <summary>
        /// A single shared window, created on the first OpenWindow and afterwards only hidden,
        /// never destroyed. IsOpen and CloseIfOpen check for null, so they can be called before it
        /// exists.
        /// </summary>
        private static HubWindow _inst;

        /// <summary>窗口当前是否打开。</summary>
        public static bool IsOpen => _inst != null && _inst.gameObject.activeSelf;

        /// <summary>打开窗口后这一小段时间内不强制收背包。</summary>
        private static int _invGraceFrame = -1;

        /// <summary>
        /// Create can fail while UIRoot isn't ready, hence the second null check. Every open
        /// rebinds the same instance to a new entity, resets the page to 0 and forces a full
        /// Refresh, so the widgets immediately show the new hub.
        /// </summary>
        public static void OpenWindow(int entityId)
        {
            if (_inst == null) Create();
            if (_inst == null) return;

            // 打开时若背包开着就先收掉；之后的互斥交给每帧的 InventoryOpen()。
            try
            {
                // Exceptions from the game's UI objects are swallowed, so a failure while closing
                // the inventory never blocks opening the window.
                var gameUI = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (gameUI != null && gameUI.inventoryWindow != null && gameUI.inventoryWindow.active)
                    gameUI.ShutPlayerInventory();
            }
            catch { }
            // InventoryOpen ignores the inventory until frameCount passes this value, that is, for
            // this frame and the next four. An inventory that is still closing therefore doesn't
            // make Update shut the window straight away.
            _invGraceFrame = UnityEngine.Time.frameCount + 4;

            _inst._entityId = entityId;
            // 记下当前星球，每次打开都从 0 页开始
            _inst._planetId = GameMain.localPlanet != null ? GameMain.localPlanet.id : -1;
            _inst._page = 0;
            _inst.gameObject.SetActive(true);
            // Moved to last sibling so it draws above the other children of the overlay canvas.
            _inst.transform.SetAsLastSibling();
            _inst.Refresh(true);
        }

        /// <summary>
        /// Only hides the window. _entityId, _planetId and _page stay as they are until the next
        /// OpenWindow overwrites them.
        /// </summary>
        public static void CloseIfOpen()
        {
            if (_inst != null && _inst.gameObject.activeSelf)
                _inst.gameObject.SetActive(false);
        }

        private static void Create()
        {
            if (UIRoot.instance == null || UIRoot.instance.overlayCanvas == null)
            {
                Plugin.Log.LogWarning("UIRoot 尚未就绪，无法创建窗口");
                return;
            }

            // 先拿到原版资源。必须在 Build 之前：Build 里按钮要用它们。
            Skin.Load();

            var canvas = UIRoot.instance.overlayCanvas.transform;
            // Parented with worldPositionStays false, so Build's anchor, pivot and position values
            // apply in the canvas's local space.
            var go = new GameObject("EnergyHubWindow", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            // Build runs on the new component and ends by deactivating the object. OpenWindow
            // re-activates it.
            _inst = go.AddComponent<HubWindow>();
            _inst.Build();
        }

        // ======================================================= 构建锚点
        private RectTransform _root;
        private Text _title;
        private Text _gridText;
        private Text _poolText;
        private Text _rateText;
        private Text _totalText;
        private Text _pendingText;
        private Image _poolFill;      // 能量池进度条填充块
        private Image _tap;           // 模式色带（顶部 4px）：紫/橙/灰，一眼看出当前模式
        private Image _upLine;        // 升级区分隔线
        private Text _upTitle;        // 「能量池升级」标题
        private Text _levelText;
        private Button _btnUpgrade;
        private Cell _upCell;         // 升级消耗·蓄电器
        private Cell _upCell2;        // 升级消耗·引力矩阵
        private Text _genText;        // 电网发电功率
        private Text _reqText;        // 电网需求功率
        private Text _srvText;        // 实际供电
        private Text _stoText;        // 电网储量
        private Text _batText;        // 电池充放电
        private Text _expText;        // 输出功率
        private Text _chargeText;     // 枢纽向池子里的充能功率（currEnergyPerTick 的正半轴）
        private Text _dischargeText;  // 枢纽从池子里抽出去的功率（负半轴的绝对值）
        private Image _modeIdleLine, _modeSendLine, _modeRecvLine;
        private Text _modeIdleText, _modeSendText, _modeRecvText;
        private Button _modeIdleBtn, _modeSendBtn, _modeRecvBtn;
        private Text _linkText;
        private Text _hintText;
        private Text _listTitle;
        private Text _pageText;
        private Button _btnPrev, _btnNext;
        private Image _slotLine;
        private Text _slotTitle;
        /// <summary>
        /// Zero-based page index. It is reset on open and on mode change, and clamped into range by
        /// RefreshPeers.
        /// </summary>
        private int _page;
        /// <summary>
        /// _rows and _cells are built once in Build. _peers is refilled by HubManager.FillPeers on
        /// every refresh and read by TurnPage and OnRowClick.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        private readonly List<Cell> _cells = new List<Cell>();
        private readonly List<PeerRow> _peers = new List<PeerRow>();

        /// <summary>
        /// _entityId indexes the local factory's entityPool. _planetId is the local planet at open
        /// time, or -1 when there was none, which makes Info return null.
        /// </summary>
        private int _entityId;
        private int _planetId = -1;
        /// <summary>
        /// Counts down in Update; when it reaches zero a non-forced Refresh runs and it is reset to
        /// 0.15 s.
        /// </summary>
        private float _refreshTimer;

        // ---------------------------------------------------------- 电网闲置功率缓存
        // 电网闲置功率 = capacity - required，供蓄电器说明使用。
        private long _gridIdle;
        /// <summary>
        /// False when the hub is off-grid. BatteryNote then prints '-' instead of a stale figure.
        /// </summary>
        private bool _gridIdleValid;

        // ================================================================== 构建
        private void Build()
        {
            // Anchor and pivot are both the parent's top-right corner. anchoredPosition (-370,
            // -60) therefore puts the window's right edge 370 px left of that corner and its top
            // 60 px below it.
            _root = (RectTransform)transform;
            _root.anchorMin = new Vector2(1f, 1f);
            _root.anchorMax = new Vector2(1f, 1f);
            _root.pivot = new Vector2(1f, 1f);
            _root.sizeDelta = new Vector2(W, H);
            _root.anchoredPosition = new Vector2(-370f, -60f);

            // 背景
            UI.Panel(_root, "bg", 0, 0, W, H, Skin.PanelColor, Skin.PanelSprite, Skin.PanelType);
            // 顶边一条强调色细线
            UI.Panel(_root, "edge", 0, 0, W, 2f, Skin.AccentColor * 0.75f);

            // 标题条
            _title = UI.Label(_root, "title", "星际能量枢纽塔", 34f, 6f, 460f, 40f, Skin.TitleSize > 0 ? Skin.TitleSize : 20, Skin.TitleColor, TextAnchor.MiddleLeft);

            // 窗口右上角的关闭按钮：优先整件克隆游戏原版窗口的关闭按钮。
            if (Skin.CloseTemplate != null)
            {
                // Three ways to get a close button, tried in order: clone the game's own close
                // button, build one from its sprite with an overlaid ×, or fall back to a plain
                // text button.
                var go = UnityEngine.Object.Instantiate(Skin.CloseTemplate, _root, false);
                go.SetActive(true);
                var rt = (RectTransform)go.transform;
                // 锚点钉在左上角，再按窗口宽度算到右上角：距窗右沿 10
                rt.anchorMin = new Vector2(0, 1);
                rt.anchorMax = new Vector2(0, 1);
                float bw = Mathf.Max(rt.rect.width, 30f), bh = Mathf.Max(rt.rect.height, 30f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                // With the pivot at the centre, x = 630 − bw/2 puts the right edge at 630, 10 px
                // inside the 640 px window. A 30 px button, for example, centres at 615. The y
                // value likewise puts its top 9 px below the window top.
                rt.anchoredPosition = new Vector2(630f - bw * 0.5f, -9f - bh * 0.5f);
                // The clone may carry the game's UIButton or a plain Unity Button. Whichever one
                // is present gets CloseIfOpen.
                var ub = go.GetComponent<UIButton>();
                if (ub != null) ub.onClick += _ => CloseIfOpen();
                else
                {
                    var b = go.GetComponent<Button>();
                    if (b != null) b.onClick.AddListener(CloseIfOpen);
                }
                Plugin.Log.LogInfo("[UI] 关闭按钮已整件克隆原版: " + go.name
                    + " size=" + bw.ToString("0") + "x" + bh.ToString("0"));
            }
            else if (Skin.CloseSprite != null)
            {
                var btn = UI.Btn(_root, "close", "", 594f, 8f, RowH, RowH,
                    Skin.CloseTint, Color.white, CloseIfOpen, 14, Skin.CloseSprite);
                // 叠一个 × 文字
                var xt = UI.Label(btn.transform, "xtext", "×", 0, 0, RowH, RowH, 18,
                    new Color(1, 1, 1, 0.9f), TextAnchor.MiddleLeft);
                // The label is created MiddleLeft, then re-aligned and stretched over the whole
                // button, so the × stays centred whatever RowH is.
                xt.alignment = TextAnchor.MiddleCenter;
                xt.rectTransform.anchorMin = Vector2.zero; xt.rectTransform.anchorMax = Vector2.one;
                xt.rectTransform.offsetMin = Vector2.zero; xt.rectTransform.offsetMax = Vector2.zero;
            }
            else UI.Btn(_root, "close", "×", W - 48, 10f, 32, 30, Skin.BtnColor, Skin.DimColor, CloseIfOpen, 20, Skin.ButtonSprite);

            // 标题条整条可拖：透明命中层压在标题带上，右端让出关闭按钮。
            var dragArea = UI.Node(_root, "dragArea");
            // Covers the 52 px title band, down to the mode strip, but stops 60 px short of the
            // right edge. Clicks on the close button are therefore not caught by the drag layer.
            UI.Rect(dragArea, 0f, 0f, W - 60f, 52f);
            var dragHit = dragArea.gameObject.AddComponent<Image>();
            dragHit.sprite = UI.White;
            dragHit.color = new Color(0, 0, 0, 0f);   // alpha=0：不画底，但 raycast 目标仍命中
            dragHit.raycastTarget = true;
            // WindowDrag moves _root, so dragging the title band moves the whole window.
            dragArea.gameObject.AddComponent<WindowDrag>().target = _root;

            // 模式色带（顶部 4px）：紫/橙/灰，颜色直接由模式决定
            _tap = UI.Panel(_root, "tap", 18f, 52, W - 36, 4, Skin.BtnOffColor);
            UI.Panel(_root, "line0", 18f, 58, W - 36, 1, CLine);

            // ===== 电网 / 电池 =====
            UI.Label(_root, "lblNet", "电网信息", 28f, 64, 120, 22, 14, Skin.DimColor);
            // Each value label is kept in a field so Refresh can rewrite it. The grey caption
            // labels are never touched after Build.
            _gridText = UI.Label(_root, "valGrid", "-", 116f, 64, 500, 22, 14, Skin.TextColor);

            UI.Label(_root, "lblGen", "发电功率", 28f, 88, 84, 22, 12, Skin.DimColor);
            _genText = UI.Label(_root, "valGen", "-", 116f, 88, 200, 22, 13, Skin.TextColor);

            UI.Label(_root, "lblReq", "需求功率", 330f, 88, 84, 22, 12, Skin.DimColor);
            _reqText = UI.Label(_root, "valReq", "-", 418f, 88, 200, 22, 13, Skin.TextColor);

            UI.Label(_root, "lblSrv", "实际供电", 28f, 110, 84, 22, 12, Skin.DimColor);
            _srvText = UI.Label(_root, "valSrv", "-", 116f, 110, 200, 22, 13, Skin.TextColor);

            UI.Label(_root, "lblSto", "电网储量", 330f, 110, 84, 22, 12, Skin.DimColor);
            _stoText = UI.Label(_root, "valSto", "-", 418f, 110, 200, 22, 13, Skin.TextColor);

            // 蓄电器充放电——独立成行
            UI.Label(_root, "lblBat", "电池充放", 28f, 132, 84, 22, 12, Skin.DimColor);
            _batText = UI.Label(_root, "valBat", "-", 116f, 132, 200, 22, 13, Skin.TextColor);

            UI.Label(_root, "lblExp", "输出功率", 330f, 132, 84, 22, 12, Skin.DimColor);
            _expText = UI.Label(_root, "valExp", "-", 418f, 132, 200, 22, 13, Skin.TextColor);
            UI.Panel(_root, "line1", 18f, 158, W - 36, 1, CLine);

            UI.Label(_root, "lblPool", "能量池", 28f, 164, 84, 22, 12, Skin.DimColor);
            // 进度条：深色槽 + 填充块
            UI.Panel(_root, "poolBg", 116f, 168, 300, 14, CBar);
            // Requested as a Filled image. If it doesn't come back Filled, which the type check
            // below tests, Refresh falls back to resizing the bar's width instead of setting
            // fillAmount.
            _poolFill = UI.Panel(_root, "poolFill", 116f, 168, 300, 14, Skin.AccentColor, Skin.BarSprite, Image.Type.Filled);
            if (_poolFill.type == Image.Type.Filled)
            {
                // 左→右生长
                _poolFill.fillMethod = Image.FillMethod.Horizontal;
                _poolFill.fillOrigin = 0;
            }
            _poolText = UI.Label(_root, "poolVal", "-", 424f, 164, 202, 22, 12, Skin.TextColor);

            // 池子的充能/放能功率
            UI.Label(_root, "lblCharge", "充能功率", 28f, 186, 84, 22, 12, Skin.DimColor);
            _chargeText = UI.Label(_root, "valCharge", "0", 116f, 186, 200, 22, 13, Skin.TextColor);
            UI.Label(_root, "lblDis", "放能功率", 330f, 186, 84, 22, 12, Skin.DimColor);
            _dischargeText = UI.Label(_root, "valDis", "0", 418f, 186, 200, 22, 13, Skin.TextColor);
            UI.Panel(_root, "line2", 18f, 212, W - 36, 1, CLine);

            // ===== 工作模式 =====
            UI.Label(_root, "lblMode", "工作模式", 28f, 220, 120, 24, 14, Skin.DimColor);
            // Each lambda captures its own HubMode. The out parameters return the underline and
            // caption that Refresh later passes to SetModeVisual.
            _modeIdleBtn = ModeButton("mIdle", "待机",     116f, 214, () => SetMode(HubMode.Idle),    out _modeIdleLine, out _modeIdleText);
            _modeSendBtn = ModeButton("mSend", "发送能量", 234f, 214, () => SetMode(HubMode.Send),    out _modeSendLine, out _modeSendText);
            _modeRecvBtn = ModeButton("mRecv", "接收能量", 352f, 214, () => SetMode(HubMode.Receive), out _modeRecvLine, out _modeRecvText);

            // ===== 对接状态 =====
            UI.Label(_root, "lblLink", "对接状态", 28f, 256, 120, 22, 14, Skin.DimColor);
            _linkText = UI.Label(_root, "valLink", "-", 116f, 256, 500, 22, 14, Skin.TextColor);
            UI.Panel(_root, "line3", 18f, 280, W - 36, 1, CLine);

            // 对接终端列表：一屏 5 行，多了翻页。
            _listTitle = UI.Label(_root, "lblList", "对接终端", 28f, 284, 380, 26, 14, Skin.DimColor);
            _pageText = UI.Label(_root, "page", "-", 400f, 284, 56, 26, 12, Skin.DimColor, TextAnchor.MiddleRight);
            // The page buttons call TurnPage with −1 and +1. RefreshPeers hides them unless there
            // are more than PerPage peers.
            _btnPrev = UI.Btn(_root, "pgPrev", "◀", 462f, 286, 28, 24, Skin.BtnColor, Skin.TextColor, () => TurnPage(-1), 11, Skin.ButtonSprite);
            _btnNext = UI.Btn(_root, "pgNext", "▶", 494f, 286, 28, 24, Skin.BtnColor, Skin.TextColor, () => TurnPage(1), 11, Skin.ButtonSprite);
            // Exactly PerPage rows are built, once. RefreshPeers fills them from the current page
            // of _peers.
            for (int i = 0; i < PerPage; i++) _rows.Add(BuildRow(i));

            // ===== 传输速率 =====
            UI.Panel(_root, "line4", 18f, 510, W - 36, 1, CLine);
            _rateText = UI.Label(_root, "rate", "传输速率  -", 20f, 514, 320, 22, 13, Skin.TextColor);
            _totalText = UI.Label(_root, "total", "累计  -", 340f, 514, 280, 22, 12, Skin.DimColor, TextAnchor.MiddleRight);

            // ===== 消耗物品卡槽 =====
            _slotLine = UI.Panel(_root, "line5", 18f, 540, W - 36, 1, CLine);
            _slotTitle = UI.Label(_root, "lblSlot", "消耗物品卡槽", 28f, 544, 300, 24, 14, Skin.DimColor);
            _pendingText = UI.Label(_root, "pending", "-", 320f, 544, 280, 24, 12, Skin.DimColor, TextAnchor.MiddleRight);

            // 卡槽按功能分组：同星系 / 跨星系 / 提速（升级节点另置）。
            _cells.Add(BuildCell(Items.InformationMatrix, false, "同星系", 566));
            _cells.Add(BuildCell(1210,                    false, "跨星系", 594));
            _cells.Add(BuildCell(Items.PrimaryLens,       true,  "跨星系", 622));
            _cells.Add(BuildCell(1143,                    false, "提速", 650));
            // The last cell, item 1143, is marked always, so RefreshCells and CellActive treat it
            // as needed on any Send link. Its tag shows this fixed text instead of the group name.
            _cells[_cells.Count - 1].always = true;
            _cells[_cells.Count - 1].tagBase = "提速 ×2";

            // ===== 能量池升级 =====
            _upLine = UI.Panel(_root, "line6", 18f, 682, W - 36, 1, CLine);
            _upTitle = UI.Label(_root, "lblUp", "能量池升级", 28f, 686, 100, 24, 14, Skin.DimColor);
            _levelText = UI.Label(_root, "level", "-", 132f, 686, 330, 24, 12, Skin.TextColor);
            _btnUpgrade = UI.Btn(_root, "btnUp", "升级", 470f, 684, 140, 26, Skin.BtnColor, Skin.TextColor, DoUpgrade, 13, Skin.ButtonSprite);
            // The upgrade cells are kept in separate fields, not in _cells. Slot visibility,
            // RefreshCells and the client lock-out loop never touch them. isUpgrade routes their
            // buttons to InvestUpgrade and RefundUpgrade, and those handlers do their own client
            // check.
            _upCell = BuildCell(2206, false, "升级消耗", 714);
            _upCell.isUpgrade = true;
            // 升级格的「一键投入」：按一格能叠到的栈量
            {
                // The amount falls back to 20 when the item isn't found or reports a stack size of
                // 0; otherwise it is one full stack. AddCell raises it to the whole bag count
                // anyway.
                int b1 = 20;
                var it1 = LDB.items.Select(2206);
                if (it1 != null && it1.StackSize > 0) b1 = it1.StackSize;
                _upCell.addCount = b1;
            }
            // The caption set in BuildCell used the default addCount of 20. It is replaced here
            // because the click reads addCount only when pressed, so the old number would mislead.
            _upCell.btnAdd.GetComponentInChildren<Text>().text = "投入全部";
            if (_upCell.btnTake != null) _upCell.btnTake.GetComponentInChildren<Text>().text = "退回";
            _upCell2 = BuildCell(Items.GravitonMatrix, false, "升级消耗", 742);
            _upCell2.isUpgrade = true;
            {
                // Same fallback rule as the first node, with 100 as the default.
                int b2 = 100;
                var it2 = LDB.items.Select(Items.GravitonMatrix);
                if (it2 != null && it2.StackSize > 0) b2 = it2.StackSize;
                _upCell2.addCount = b2;
            }
            _upCell2.btnAdd.GetComponentInChildren<Text>().text = "投入全部";
            if (_upCell2.btnTake != null) _upCell2.btnTake.GetComponentInChildren<Text>().text = "退回";

            // 底部说明：当前模式的操作引导 + 升级材料说明。
            _hintText = UI.Label(_root, "hint", "", 34f, 786, W - 68, 44, 11, Skin.DimColor);
            _hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _hintText.verticalOverflow = VerticalWrapMode.Overflow;
            _hintText.alignment = TextAnchor.UpperLeft;

            // The window starts hidden, and OpenWindow is what shows it. Skin resources were
            // loaded before this Build.
            _root.gameObject.SetActive(false);
        }

        /// <summary>
        /// 模式按钮：按钮本体 + 底部下划线标示当前模式。
        /// </summary>
        private Button ModeButton(string name, string text, float x, float y, Action onClick,
                                  out Image line, out Text label)
        {
            // Each mode button is 112 px wide. Its underline is inset 8 px, 96 px wide, and sits
            // directly below the button at y + RowH.
            var b = UI.Btn(_root, name, text, x, y, 112f, RowH,
                           Skin.BtnColor, Skin.TextColor, onClick, 14, Skin.ButtonSprite);
            // Starts fully transparent. SetModeVisual later changes only its colour and alpha.
            line = UI.Panel(_root, name + "Line", x + 8f, y + RowH, 96f, 3f, new Color(0, 0, 0, 0f));
            label = b.GetComponentInChildren<Text>();
            return b;
        }

        /// <summary>终端列表里一行：选中 + 连接/断开按钮。</summary>
        private Row BuildRow(int i)
        {
            // Row y comes from RowY0 and RowStep. The holder spans the window width minus 20 px
            // margins on each side.
            float y = RowY0 + RowStep * i;
            var holder = UI.Node(_root, "row" + i);
            UI.Rect(holder, 20f, y, W - 40, RowH);
            var row = new Row { holder = holder.gameObject };
            // Rows start hidden. RefreshPeers shows only those that have a peer on the current
            // page.
            row.holder.SetActive(false);
            row.bg = UI.Panel(holder, "bg", 0, 0, W - 40, RowH, CRow);
            row.name = UI.Label(holder, "name", "-", 8, 0, 300, RowH, 14, Skin.TextColor);
            row.note = UI.Label(holder, "note", "", 312, 0, 158, RowH, 12, Skin.DimColor);

            // A per-iteration copy of i for the closure. The lambda passes the row slot, 0 to 4,
            // and OnRowClick turns it into a list index using the page that is current at click
            // time.
            int idx = i;
            row.btn = UI.Btn(holder, "link", "连接", W - 164, 3, 110, 30,
                             Skin.BtnColor, Skin.TextColor, () => OnRowClick(idx), 13, Skin.ButtonSprite);
            row.btnLabel = row.btn.GetComponentInChildren<Text>();
            row.btnImg = row.btn.GetComponent<Image>();
            return row;
        }

        /// <summary>卡槽区里的一格：物品图标 + 数量 + 放入本组 / 取出。</summary>
        private Cell BuildCell(int itemId, bool isLens, string tag, float y)
        {
            // The holder name uses "lens" for the lens cell and the item id for every other cell.
            var holder = UI.Node(_root, "cell-" + (isLens ? "lens" : itemId.ToString()));
            UI.Rect(holder, 20f, y, W - 40, 28f);
            var cell = new Cell { itemId = itemId, isLens = isLens, holder = holder.gameObject, tagBase = tag };
            UI.Panel(holder, "bg", 0, 0, W - 40, 28f, new Color(0.09f, 0.14f, 0.19f, 0.5f));
            cell.icon = UI.Icon(holder, "icon", 2, 1, 26, Items.Icon(itemId));
            cell.name = UI.Label(holder, "name", isLens ? Items.LensLabel : Items.Name(itemId), 36f, 0, 150, 28f, 13, Skin.TextColor);
            cell.tag = UI.Label(holder, "tag", tag, 190, 0, 100, 28f, 11, Skin.DimColor);
            cell.count = UI.Label(holder, "count", "× 0", 292, 0, 120, 28f, 13, Skin.TextColor);
            // The caption shows addCount at build time, the default 20. The click handler reads
            // cell.addCount when pressed, so a later change to addCount alters the amount but not
            // the caption.
            cell.btnAdd = UI.Btn(holder, "add", "放入 " + cell.addCount, W - 224, 2, 82, 24,
                                 Skin.BtnColor, Skin.TextColor, () => AddCell(cell, cell.addCount), 11, Skin.ButtonSprite);
            cell.btnAddImg = cell.btnAdd.GetComponent<Image>();
            // Take has no amount. TakeItem or TakeLens decide how much comes back, and TakeCell
            // reports the returned count.
            cell.btnTake = UI.Btn(holder, "take", "取出", 504f, 2, 66, 24,
                                  Skin.BtnColor, Skin.DimColor, () => TakeCell(cell), 11, Skin.ButtonSprite);
            return cell;
        }

        // ================================================================== 交互

        private HubInfo Info
        {
            // Looked up fresh from HubManager on every access, by planet and entity id. Every
            // caller treats null as "no hub data" and bails out.
            get { return _planetId < 0 ? null : HubManager.Get(_planetId, _entityId); }
        }

        /// <summary>
        /// The null check comes before the client check, so a missing hub is silent even on
        /// clients.
        /// </summary>
        private void SetMode(HubMode m)
        {
            var info = Info;
            if (info == null) return;
            if (MP.IsClient)
            {
                UIRealtimeTip.Popup("联机模式：请在主机端切换模式", true, 0);
                return;
            }
            info.mode = (int)m;
            // 退出「接收」就断开原链路，免得它在后台继续外送
            if (m != HubMode.Receive && info.peerPlanetId >= 0) HubManager.Disconnect(info);
            // 模式一变列表就换了内容和页数上限，回第一页免得卡在越界页
            _page = 0;
            // Forced, so the hint text is rewritten immediately even when the new mode is Send.
            Refresh(true);
        }

        /// <summary>
        /// Wraps in both directions. With 12 peers, pages = (12 + 4) / 5 = 3, and pressing ◀ on
        /// page 0 gives (0 − 1 + 3) % 3 = 2, the last page. An empty list still counts as one page,
        /// so the modulo never divides by zero.
        /// </summary>
        private void TurnPage(int dir)
        {
            int pages = Mathf.Max(1, (_peers.Count + PerPage - 1) / PerPage);
            _page = (_page + dir + pages) % pages;
            Refresh(true);
        }

        /// <summary>
        /// Row slot i is converted to a _peers index using the current page. Page 2, slot 1, for
        /// example, gives 2·5 + 1 = 11.
        /// </summary>
        private void OnRowClick(int i)
        {
            var info = Info;
            if (info == null) return;
            if (MP.IsClient)
            {
                UIRealtimeTip.Popup("联机模式：连接 / 断开请在主机端操作", true, 0);
                return;
            }
            // 必须在这里换算真实索引：列表可能长于一页，直接用 i 会永远连到首页的终端
            int peerIdx = _page * PerPage + i;
            // Guards against a click that lands after the list shrank between the last Refresh and
            // this click.
            if (peerIdx < 0 || peerIdx >= _peers.Count) return;

            var p = _peers[peerIdx];
            // RefreshPeers already hides the button on non-selectable rows; this check covers any
            // click that still arrives.
            if (!p.selectable)
            {
                UIRealtimeTip.Popup("该终端是对方连过来的（或不可连接），不能在这里再点一次", true, 0);
                return;
            }
            Plugin.Log.LogInfo("[连接点击] 本机 #" + info.entityId + "@星球" + info.planetId + "（mode=" + info.mode + "）→ 终端 #" + p.entityId
                + "@星球" + p.planetId + " 对端mode=" + HubManager.PeekMode(p.planetId, p.entityId));
            // A connected row toggles off through Disconnect(info), which takes no peer. Otherwise
            // Connect is tried, and a false result is reported as the peer no longer being in Send
            // mode.
            if (p.connected)
            {
                HubManager.Disconnect(info);
                UIRealtimeTip.Popup("已断开与终端 #" + p.entityId + " 的连接", true, 0);
            }
            else if (HubManager.Connect(info, p.planetId, p.entityId))
            {
                UIRealtimeTip.Popup("已连接发送终端 #" + p.entityId + "（" + p.planetName + (p.crossStar ? "，跨星系" : "，同星系") + "）", true, 0);
            }
            else
            {
                Plugin.Log.LogInfo("[连接点击] 连接失败 → 终端 #" + p.entityId + "@星球" + p.planetId
                    + "（对端已不是「发送能量」状态，mode=" + HubManager.PeekMode(p.planetId, p.entityId) + "）");
                UIRealtimeTip.Popup("连接失败：该终端已不是「发送能量」状态", true, 0);
            }
            // Forced so the row colours, button labels and link text reflect the new connection at
            // once.
            Refresh(true);
        }

        /// <summary>
        /// Succeeds only when the local factory's entity pool has a slot at _entityId and that slot
        /// still holds the same id. A removed or recycled entity fails the id match. ed.storageId
        /// from here addresses the hub's own storage for every item move.
        /// </summary>
        private bool TryGetHubEntity(out PlanetFactory factory, out EntityData ed)
        {
            factory = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            ed = default(EntityData);
            if (factory == null || factory.entityPool == null || _entityId >= factory.entityPool.Length)
                return false;
            ed = factory.entityPool[_entityId];
            return ed.id == _entityId;
        }

        /// <summary>
        /// Moves up to n of the cell's item from the player into the hub. Ordinary cells go through
        /// AddItem or AddLens, and upgrade cells through InvestUpgrade. The returned count picks
        /// the popup.
        /// </summary>
        private void AddCell(Cell cell, int n)
        {
            if (MP.IsClient)
            {
                UIRealtimeTip.Popup("联机模式：投料请在主机端操作", true, 0);
                return;
            }
            PlanetFactory factory;
            EntityData ed;
            if (!TryGetHubEntity(out factory, out ed)) return;

            var info = Info;
            string label = cell.isLens ? Items.LensLabel : Items.Name(cell.itemId);

            // 模式 / 链路不需要的卡槽硬拒收：放进去不会有任何效果。
            // 升级材料任何模式都能投。
            var curMode = info != null ? (HubMode)info.mode : HubMode.Idle;
            // Only non-upgrade cells are checked, and only when hub data exists. CellActive
            // applies the same mode and link rule that RefreshCells uses to enable the add button.
            if (info != null && !cell.isUpgrade && !CellActive(info, cell, curMode))
            {
                // The message depends on the refusal reason. Receive and Idle get their own text;
                // in Send mode the link doesn't use this item, and the information matrix gets the
                // same-system note while other items get the cross-system note.
                UIRealtimeTip.Popup(curMode == HubMode.Receive
                        ? "接收能量不需要消耗品，卡槽只属于发送端"
                        : curMode == HubMode.Idle ? "先选「发送能量」，待机时不消耗物品"
                        : "当前链路用不到" + label + (cell.itemId == Items.InformationMatrix ? "（同星系链路才消耗）" : "（跨星系链路才消耗）"),
                    true, 0);
                return;
            }

            // Upgrade cells offer max(n, bag count). With addCount 20 and 57 in the bag, 57 are
            // offered, so "投入全部" really means the whole bag. How many are actually taken is up to
            // InvestUpgrade.
            int put = cell.isUpgrade
                ? HubManager.InvestUpgrade(info, factory, ed.storageId, cell.itemId, Math.Max(n, HubManager.BagCount(cell.itemId)))
                : (cell.isLens
                    ? HubManager.AddLens(factory, ed.storageId, n)
                    : HubManager.AddItem(factory, ed.storageId, cell.itemId, n));

            if (put > 0)
            {
                UIRealtimeTip.Popup((cell.isUpgrade ? "已投入" : "已放入") + label + " ×" + put, true, 0);
            }
            else if (cell.isUpgrade)
            {
                // When nothing was invested but the bag still has the item, this is read as the
                // current level's requirement already being met.
                UIRealtimeTip.Popup(HubManager.BagCount(cell.itemId) > 0 ? "本级材料已经够了，点「升级」即可" : "背包里没有" + label, true, 0);
            }
            else
            {
                // For ordinary cells, a non-empty bag means the slot had no room. The log line
                // records the bag count and slot room, or the lens state, to trace the refusal.
                int bag = HubManager.BagCount(cell.itemId);
                UIRealtimeTip.Popup(bag > 0 ? "卡槽放不下" + label + "（卡槽已满）" : "背包里没有" + label, true, 0);
                Plugin.Log.LogInfo("[放入失败] " + label
                    + (cell.isLens ? " | " + HubManager.LensDebug(factory, ed.storageId) : " itemId=" + cell.itemId + " 背包=" + bag + " 卡槽余量=" + HubManager.SlotRoom(factory, ed.storageId, cell.itemId))
                    + " | " + Items.Summary);
            }
            // Forced so counts and the upgrade progress update without waiting for the timer.
            Refresh(true);
        }

        /// <summary>
        /// 真正执行升级的入口。材料不够时打一行说明，免得「点了没反应」。
        /// </summary>
        private void DoUpgrade()
        {
            // Same client, entity and hub guards as the other handlers. Upgrade reports through
            // err on both paths: on success err is shown as is, on failure it is prefixed with a
            // failure note.
            if (MP.IsClient) { UIRealtimeTip.Popup("联机模式：升级请在主机端操作", true, 0); return; }
            PlanetFactory factory; EntityData ed;
            if (!TryGetHubEntity(out factory, out ed)) return;
            var info = Info;
            if (info == null) return;

            string err;
            if (HubManager.Upgrade(info, factory, ed.storageId, out err))
                UIRealtimeTip.Popup(err, true, 0);
            else
                UIRealtimeTip.Popup("升级失败：" + err, true, 0);
            Refresh(true);
        }

        /// <summary>
        /// Upgrade cells refund invested material through RefundUpgrade and return early. Other
        /// cells pull their item or lens out of the hub storage, and the count returned decides the
        /// message.
        /// </summary>
        private void TakeCell(Cell cell)
        {
            if (MP.IsClient)
            {
                UIRealtimeTip.Popup("联机模式：取出请在主机端操作", true, 0);
                return;
            }
            PlanetFactory factory;
            EntityData ed;
            if (!TryGetHubEntity(out factory, out ed)) return;

            var info = Info;
            string label = cell.isLens ? Items.LensLabel : Items.Name(cell.itemId);
            if (cell.isUpgrade)
            {
                // With no hub data nothing is refunded, and the popup reports that nothing was
                // invested.
                int back = info != null ? HubManager.RefundUpgrade(info, factory, ed.storageId, cell.itemId) : 0;
                UIRealtimeTip.Popup(back > 0 ? "已退回" + label + " ×" + back : "还没有投入" + label, true, 0);
                Refresh(true);
                return;
            }
            int n = cell.isLens
                ? HubManager.TakeLens(factory, ed.storageId)
                : HubManager.TakeItem(factory, ed.storageId, cell.itemId);
            UIRealtimeTip.Popup(n > 0 ? "已取回" + label + " ×" + n : "卡槽里没有这种物品", true, 0);
            Refresh(true);
        }

        /// <summary>
        /// 背包是否打开：打开时本窗口让位。刚打开窗口的几帧内不算。
        /// </summary>
        private static bool InventoryOpen()
        {
            // Static, so it reads only UIRoot and the shared grace frame. Reading
            // inventoryWindow.active is wrapped in try, and any exception counts as closed.
            var ui = UIRoot.instance;
            var gameUI = ui != null ? ui.uiGame : null;
            if (gameUI == null || gameUI.inventoryWindow == null) return false;
            if (UnityEngine.Time.frameCount <= _invGraceFrame) return false;  // 刚开窗的那几帧别抢答
            try { return gameUI.inventoryWindow.active; } catch { }
            return false;
        }

        /// <summary>
        /// Runs only while the window object is active. The timer starts at 0, so the first active
        /// frame refreshes at once, then every 0.15 s with force false.
        /// </summary>
        private void Update()
        {
            if (!_root.gameObject.activeSelf) return;
            // The inventory wins: the window hides itself whenever the player inventory is open.
            if (InventoryOpen()) { CloseIfOpen(); return; }
            // 定时刷新；玩家点击路径全是显式 Refresh(true)。
            _refreshTimer -= Time.deltaTime;
            if (_refreshTimer <= 0f)
            {
                _refreshTimer = 0.15f;
                Refresh(false);
            }
        }

        /// <summary>
        /// The only place widgets change after Build. The steps run in a fixed order. The power
        /// section caches _gridIdle before RefreshLinkText reads it through BatteryNote.
        /// ApplyClientReadOnly runs last so it can switch off buttons that RefreshCells and
        /// RefreshUpgrade have just enabled. force only decides whether the hint is rewritten in
        /// Send mode.
        /// </summary>
        private void Refresh(bool force)
        {
            var info = Info;
            if (info == null)
            {
                // Every other widget keeps showing its previous values.
                _hintText.text = "该枢纽数据尚未初始化，请稍候或重新放置。";
                return;
            }

            PlanetFactory factory = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            PowerSystem sys = factory != null ? factory.powerSystem : null;
            // With no local factory or power system the refresh returns silently, and the window
            // stays open with its last values.
            if (sys == null) return;

            // 实体被回收 / 星球卸载后——刷新时兜底自动关窗，免得空转。
            if (factory.entityPool == null || _entityId >= factory.entityPool.Length)
            {
                CloseIfOpen();
                return;
            }
            var ed = factory.entityPool[_entityId];
            // Closes when the slot now holds a different entity or its power exchanger index lies
            // outside excPool.
            if (ed.id != _entityId || ed.powerExcId <= 0 || ed.powerExcId >= sys.excPool.Length)
            {
                CloseIfOpen();
                return;
            }

            var exc = sys.excPool[ed.powerExcId];
            // A networkId of 0 or below means the exchanger is on no power network.
            bool online = exc.networkId > 0;
            _gridText.text = online ? "已接入电网  #" + exc.networkId : "未接入电网（需连接到电力网络）";
            _gridText.color = online ? Skin.TextColor : Skin.WarnColor;

            // 能量池进度条（左→右生长）
            float ratio = exc.maxPoolEnergy > 0
                ? (float)exc.currPoolEnergy / exc.maxPoolEnergy : 0f;
            // Example: 3 of 12 units gives 0.25, and a max pool of 0 gives 0. The clamp shows an
            // overfull pool as 100%.
            ratio = Mathf.Clamp01(ratio);
            // A Filled image uses fillAmount. Otherwise the 300 px bar is resized to 300·ratio,
            // for example 75 px at 25%.
            if (_poolFill.type == Image.Type.Filled) _poolFill.fillAmount = ratio;
            else _poolFill.rectTransform.sizeDelta = new Vector2(300f * ratio, 14f);
            // The colour moves from the warning colour to the accent colour as the pool fills; at
            // 50% it sits halfway between.
            _poolFill.color = Color.Lerp(Skin.WarnColor, Skin.AccentColor, ratio);
            _poolText.text = UI.FmtEnergy(exc.currPoolEnergy) + " / " + UI.FmtEnergy(exc.maxPoolEnergy)
                           + "  " + Mathf.RoundToInt(ratio * 100f) + "%";

            // 池子自己的充/放功率：currEnergyPerTick 正半轴=向池里充，负半轴=从池里抽
            long exCur = exc.currEnergyPerTick;
            // Per-tick values times 60 give per-second power, so 500 per tick shows as 30000. Only
            // the label matching the sign gets a value; the other reads 0.
            _chargeText.text = exCur > 0 ? UI.FmtPower(exCur * 60L) : "0";
            _dischargeText.text = exCur < 0 ? UI.FmtPower((-exCur) * 60L) : "0";
            // Both labels share one colour: OK when online and actually moving energy, warning
            // otherwise.
            Color cDir = (online && exCur != 0) ? Skin.OkColor : Skin.WarnColor;
            _chargeText.color = cDir;
            _dischargeText.color = cDir;

            // ===================== 电力
            // 每 tick 能量 ×60 得每秒功率
            if (online && exc.networkId > 0 && exc.networkId < sys.netPool.Length)
            {
                PowerNetwork pn = sys.netPool[exc.networkId];
                // acc is battery activity plus exchanger flow on this network. A positive value is
                // shown as charging and a negative one as discharging, and acc is also added to
                // energyServed for the actual-supply figure.
                long acc = pn.energyAccumulated + pn.energyExchanged;
                // A negative export is clamped to 0 and then shown as '-'.
                long exp = pn.energyExport > 0 ? pn.energyExport : 0L;
                _genText.text = UI.FmtPower(pn.energyCapacity * 60L);
                _reqText.text = UI.FmtPower(pn.energyRequired * 60L);
                _srvText.text = UI.FmtPower((pn.energyServed + acc) * 60L);
                _stoText.text = UI.FmtEnergy(pn.energyStored);
                _batText.text = (acc >= 0 ? "充电 " : "放电 ") + UI.FmtPower(Math.Abs(acc) * 60L);
                _batText.color = acc >= 0 ? Skin.OkColor : Skin.WarnColor;
                _expText.text = exp > 0 ? UI.FmtPower(exp * 60L) : "-";

                // Per-tick grid headroom, cached for BatteryNote. Capacity 1000 and required 1200,
                // for example, give −200, which BatteryNote shows as a 12000 per-second shortfall.
                _gridIdle = pn.energyCapacity - pn.energyRequired;
                _gridIdleValid = true;
            }
            else
            {
                _genText.text = "-"; _reqText.text = "-"; _srvText.text = "-";
                _stoText.text = "-"; _batText.text = "-"; _expText.text = "-";
                _batText.color = Skin.TextColor;
                _gridIdleValid = false;
            }

            // 读取本枢纽的工作模式，点亮对应按钮，再把模式说明和操作引导写清
            var mode = (HubMode)info.mode;
            if (_tap != null)
            {
                // Send is violet, Idle the off-grey, and any other mode (Receive) orange.
                _tap.color = mode == HubMode.Send ? CViolet
                          : mode == HubMode.Idle ? Skin.BtnOffColor
                          : COrange;
            }
            SetModeVisual(mode == HubMode.Idle, _modeIdleLine, _modeIdleText, Skin.AccentColor);
            SetModeVisual(mode == HubMode.Send, _modeSendLine, _modeSendText, CViolet);
            SetModeVisual(mode == HubMode.Receive, _modeRecvLine, _modeRecvText, COrange);
            if (Skin.ButtonSprite != null)   // 无贴图的兜底皮肤沿用上面那套原色着色
            {
                // Backgrounds are tinted only with the game's sprite skin. Without it, only the
                // underline and text colour mark the selected mode.
                SetModeBg(_modeIdleBtn, mode == HubMode.Idle);
                SetModeBg(_modeSendBtn, mode == HubMode.Send);
                SetModeBg(_modeRecvBtn, mode == HubMode.Receive);
            }

            // 对接行的文字与按钮共用同一份判断
            RefreshLinkText(info, mode);

            // Send has three states: no receiver; a receiver but fxTarget below 0.5, where the
            // reason text decides between "not on grid" and "no spare energy"; or an active rate.
            // An active rate is tagged for item starvation first, then boost, then link count.
            switch (mode)
            {
                case HubMode.Send:
                    if (!info.linked)
                    {
                        _rateText.text = "传输速率  0 W    （无接收端，仅蓄电器）";
                        _rateText.color = Skin.WarnColor;
                    }
                    else if (info.fxTarget < 0.5f)
                    {
                        _rateText.text = "传输速率  0 W    ⚠ " + (info.fxReason != null && info.fxReason.Contains("接入") ? "未接入电网" : "电网无空闲能量");
                        _rateText.color = Skin.WarnColor;
                    }
                    else
                    {
                        _rateText.text = info.itemStarved
                            ? "传输速率  " + UI.FmtPower(info.ratePerSecond) + "  ⚠ 缺耗材·降速"
                            : info.boostActive
                                ? "传输速率  " + UI.FmtPower(info.ratePerSecond) + "（提速×2）"
                                : "传输速率  " + UI.FmtPower(info.ratePerSecond) + "    →  " + info.receiverCount + " 条链路";
                        _rateText.color = info.itemStarved ? Skin.WarnColor : Skin.OkColor;
                    }
                    break;
                case HubMode.Receive:
                    _rateText.text = "接收速率  " + UI.FmtPower(info.ratePerSecond) + "    →  本地电网";
                    // The Receive colour depends only on linked. The rate is printed even when it
                    // is 0.
                    _rateText.color = info.linked ? Skin.OkColor : Skin.WarnColor;
                    break;
                default:
                    _rateText.text = "传输速率  0 W    （待机）";
                    _rateText.color = Skin.DimColor;
                    break;
            }
            _totalText.text = "累计发送  " + UI.FmtEnergy(info.totalSent) + "        累计接收  " + UI.FmtEnergy(info.totalReceived);

            // Peers, cells and upgrade are all refreshed from the same info snapshot, after the
            // link text.
            RefreshPeers(info, mode);
            RefreshCells(factory, ed, info, mode);
            RefreshUpgrade(factory, ed, info);

            // Pending energy for this hub. The label is hidden together with the slot area in
            // Receive mode but is still updated.
            long pending = HubManager.GetPending(_planetId, _entityId);
            _pendingText.text = "本机待接收  " + UI.FmtEnergy(pending);
            _pendingText.color = pending > 0 ? Skin.AccentColor : Skin.DimColor;

            // In Send mode the hint is rewritten only on forced refreshes; in other modes it is
            // rewritten on every timer tick.
            if (force || mode != HubMode.Send)
            {
                _hintText.text = mode == HubMode.Send
                    ? "发送：抽电网的电存池，接收端「连接」后外送；卡槽放「三级增产剂 Mk.III」可提速 ×2。"
                    : mode == HubMode.Idle ? "待机：能量池保持当前电量，不参与电网充放与星际传输。"
                    : "接收：在列表点「连接」选一台发送终端；跨星系链路的翘曲消耗由发送端提供。";
                // Appends the next upgrade's two costs for the current level, from the same C
                // functions RefreshUpgrade uses.
                _hintText.text += "\n升级 本级 " + C.UpgradeCostOf(info.level) + " 蓄电器 + " + C.UpgradeMatCostOf(info.level)
                                + " 引力矩阵（自动累积）";
            }

            // 联机客户端：能量结算由主机负责，操作按钮禁用并说明原因。
            ApplyClientReadOnly();
        }

        /// <summary>
        /// Host and single-player return at once. On clients every mode, upgrade, row and slot
        /// button is disabled and the hint is replaced, on each refresh, because earlier refresh
        /// steps re-enable some of them. The two upgrade cells are not in _cells; their handlers
        /// refuse on clients instead.
        /// </summary>
        private void ApplyClientReadOnly()
        {
            if (!MP.IsClient) return;
            if (_modeIdleBtn != null) _modeIdleBtn.interactable = false;
            if (_modeSendBtn != null) _modeSendBtn.interactable = false;
            if (_modeRecvBtn != null) _modeRecvBtn.interactable = false;
            if (_btnUpgrade != null) _btnUpgrade.interactable = false;
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                if (row != null && row.btn != null) row.btn.interactable = false;
            }
            for (int i = 0; i < _cells.Count; i++)
            {
                var c = _cells[i];
                if (c == null) continue;
                if (c.btnAdd != null) c.btnAdd.interactable = false;
                if (c.btnTake != null) c.btnTake.interactable = false;
            }
            if (_hintText != null)
            {
                _hintText.text = "联机模式：能量结算由主机负责，本端只显示同步结果。\n切换模式 / 连接 / 升级 / 投料，请在主机端操作。";
                _hintText.color = Skin.WarnColor;
            }
        }

        /// <summary>
        /// 消耗物品卡槽只属于「发送端」。接收端不需要消耗品，把槽整体隐藏，免得看着像坏了。
        /// 构建对象保留，只切换可见性（符合建造与数据分离原则）。
        /// </summary>
        private void RefreshCells(PlanetFactory factory, EntityData ed, HubInfo info, HubMode mode)
        {
            // Receive hides the whole slot area and skips the per-cell work entirely.
            bool wantSlots = mode != HubMode.Receive;
            SetSlotsVisible(wantSlots);
            if (!wantSlots) return;

            // Past the return the mode is Send or Idle, so idle here means Idle.
            bool send = mode == HubMode.Send;
            bool idle = !send;
            bool same = false, cross = false, linked = false;
            // LinkUsage reports whether current links are same-system or cross-system and whether
            // any link exists. In Idle all three stay false.
            if (send)
                HubManager.LinkUsage(info, out same, out cross, out linked);

            // 发送端尚未连接接收端时，卡槽全部可投，标成「待连接」。
            bool cellLive = send && !linked;

            // Dimmed text keeps Skin.DimColor's hue at 60% alpha.
            var dim = new Color(Skin.DimColor.r, Skin.DimColor.g, Skin.DimColor.b, 0.6f);
            var btnDim = new Color(0.1f, 0.13f, 0.16f, 0.55f);
            for (int i = 0; i < _cells.Count; i++)
            {
                var c = _cells[i];
                if (c.holder == null) continue;
                // Counts are read live from the hub's storage on every refresh.
                int n = c.isLens ? HubManager.CountLens(factory, ed.storageId) : HubManager.CountItem(factory, ed.storageId, c.itemId);
                var cellLabel = c.isLens ? Items.LensLabel : Items.Name(c.itemId);
                // Name and icon are written only when they differ from what is shown. The icon
                // keeps its old sprite when Items.Icon returns null.
                if (c.name.text != cellLabel) c.name.text = cellLabel;
                if (c.icon != null)
                {
                    var s = Items.Icon(c.isLens ? Items.PrimaryLens : c.itemId);
                    if (s != null && c.icon.sprite != s) c.icon.sprite = s;
                }
                // 提速格始终激活；信息矩阵看同星系链路，其余看跨星系链路。
                bool a = c.always ? true
                       : c.isLens ? cross
                       : c.itemId == Items.InformationMatrix ? same
                       : cross;
                // Example: in Send on a linked same-system link only, the information matrix gets
                // a = true. The lens and item 1210 get a = false, so they are tagged "未启用",
                // dimmed, and have add disabled. Item 1143 is always active. With Send but no
                // link, cellLive makes every cell active, and cells with a = false are tagged
                // "待连接".
                bool active = !idle && (a || cellLive);
                c.tag.text = idle ? "待机" : a ? c.tagBase : cellLive ? "待连接" : "未启用";
                c.tag.color = a ? Skin.AccentColor : dim;
                c.name.color = active ? Skin.TextColor : dim;
                c.count.text = "× " + n;
                // A zero count is shown in the warning colour only when the cell is active.
                c.count.color = n > 0 ? (active ? Skin.TextColor : dim) : (active ? Skin.WarnColor : dim);
                c.icon.color = active ? Color.white : new Color(1, 1, 1, 0.35f);
                // Only the add button follows active. The take button is not touched here, so
                // stock stays withdrawable from inactive cells.
                if (c.btnAdd != null) c.btnAdd.interactable = active;
                if (c.btnAddImg != null) c.btnAddImg.color = active ? Skin.BtnColor : btnDim;
            }
        }

        /// <summary>
        /// 升级区两节点：蓄电器 + 引力矩阵，各自自动累积、卡槽显示进度。
        /// 升级材料是升级区独有的，不与上方消耗卡槽联动；投材料本身任何模式都允许。
        /// </summary>
        private void RefreshUpgrade(PlanetFactory factory, EntityData ed, HubInfo info)
        {
            if (_upCell == null || _levelText == null) return;
            // The second node's itemId is set back to Items.GravitonMatrix on every refresh.
            if (_upCell2 != null) _upCell2.itemId = Items.GravitonMatrix;

            int cost = C.UpgradeCostOf(info.level);
            int cost2 = C.UpgradeMatCostOf(info.level);
            // held counts invested material plus what is in the hub storage and the player's bag,
            // so enough can be true before anything is invested. For example, 40 invested, 30
            // stored and 50 in the bag against a cost of 100 gives 120, which counts as enough.
            long held = info.upAcc + HubManager.CountItem(factory, ed.storageId, 2206) + HubManager.CountBag(2206);
            long held2 = info.upMat + HubManager.CountItem(factory, ed.storageId, Items.GravitonMatrix) + HubManager.CountBag(Items.GravitonMatrix);
            int lv = info.level;
            // Level 20 is the cap. At the cap both nodes show what was invested instead of
            // progress.
            bool maxed = lv >= 20;
            bool enough = maxed || held >= cost;
            bool enough2 = maxed || held2 >= cost2;

            // 蓄电器节点
            _upCell.count.text = maxed ? "已投 " + info.upAcc : held + " / " + cost;
            _upCell.count.color = maxed ? Skin.TextColor : (enough ? Skin.OkColor : Skin.WarnColor);
            if (_upCell.tag != null)
            {
                // Progress toward the cost, as a percentage from Pct.
                _upCell.tag.text = maxed ? "已满级" : Pct(held, cost);
                _upCell.tag.color = maxed ? Skin.OkColor : (enough ? Skin.OkColor : Skin.DimColor);
            }
            // 引力矩阵节点
            if (_upCell2 != null)
            {
                _upCell2.count.text = maxed ? "已投 " + info.upMat : held2 + " / " + cost2;
                _upCell2.count.color = maxed ? Skin.TextColor : (enough2 ? Skin.OkColor : Skin.WarnColor);
                if (_upCell2.tag != null)
                {
                    _upCell2.tag.text = maxed ? "已满级" : Pct(held2, cost2);
                    _upCell2.tag.color = maxed ? Skin.OkColor : (enough2 ? Skin.OkColor : Skin.DimColor);
                }
            }

            // Shows the capacity of the next level, from C.PoolOf(lv + 1), unless the hub is at
            // the cap.
            _levelText.text = lv + " / " + 20 + " 级    容量 " + UI.FmtEnergy(info.Capacity)
                            + (maxed ? "    （已满级）" : "    →  " + UI.FmtEnergy(C.PoolOf(lv + 1)));
            _levelText.color = maxed ? Skin.OkColor : Skin.TextColor;
            // Upgrade is clickable only below the cap with both materials counted as enough.
            if (_btnUpgrade != null) _btnUpgrade.interactable = !maxed && enough && enough2;
        }

        /// <summary>
        /// Rounds up and caps at 100. have 7, need 20 gives (700 + 19) / 20 = 35%; have 1, need 300
        /// gives 1%; have 21, need 20 gives 105, shown as 100%. need ≤ 0 returns an empty string
        /// before any division.
        /// </summary>
        private static string Pct(long have, int need)
        {
            if (need <= 0) return "";
            int p = (int)((have * 100 + need - 1) / need);
            return (p > 100 ? 100 : p) + "%";
        }

        /// <summary>
        /// 卡槽区、分隔线、待接收文字一起收放。升级区留在原位。
        /// </summary>
        private void SetSlotsVisible(bool on)
        {
            // The upgrade line, title and cells are left alone, so they stay at their fixed
            // positions even while the slot area above is hidden.
            if (_slotLine != null) _slotLine.gameObject.SetActive(on);
            if (_slotTitle != null) _slotTitle.gameObject.SetActive(on);
            if (_pendingText != null) _pendingText.gameObject.SetActive(on);
            for (int i = 0; i < _cells.Count; i++)
            {
                var c = _cells[i];
                // SetActive is called only when the state actually changes.
                if (c != null && c.holder != null && c.holder.activeSelf != on) c.holder.SetActive(on);
            }
        }

        /// <summary>
        /// 某种消耗卡槽在当前链路下是否接收物品。
        /// 尚未连接接收端时一律放行，否则玩家在链路建立前无法备料。
        /// </summary>
        private static bool CellActive(HubInfo info, Cell c, HubMode mode)
        {
            // Uses the same a rule as RefreshCells, so the add button's state and AddCell's
            // acceptance agree; edit both together. Any mode but Send refuses. With linked
            // cross-system links only, the information matrix is refused, while the lens, item
            // 1210 and item 1143 are accepted.
            if (mode != HubMode.Send) return false;
            bool same, cross, linked;
            HubManager.LinkUsage(info, out same, out cross, out linked);
            bool a = c.always ? true
                   : c.isLens ? cross
                   : c.itemId == Items.InformationMatrix ? same
                   : cross;
            return a || !linked;
        }

        /// <summary>
        /// 对接状态那一行的文字：让玩家一眼看懂「能不能用」。
        /// </summary>
        private void RefreshLinkText(HubInfo info, HubMode mode)
        {
            switch (mode)
            {
                case HubMode.Send:
                    // In Send, the linked and waiting texts both get the BatteryNote suffix.
                    if (info.linked)
                    {
                        _linkText.text = "已对接  " + info.receiverCount + " 台接收端，按需自动分配"
                                       + BatteryNote(info);
                        _linkText.color = Skin.OkColor;
                    }
                    else
                    {
                        _linkText.text = "等待接收端连接（对方在其列表点「连接」）"
                                       + BatteryNote(info);
                        _linkText.color = Skin.WarnColor;
                    }
                    break;

                case HubMode.Receive:
                    if (info.linked)
                    {
                        // A linked receiver shows whether the peer's planet is unloaded or the
                        // link was restored from a save.
                        _linkText.text = (info.peerUnloaded
                                             ? "已对接终端 #" + info.peerEntityId + "（对端星球未加载）"
                                             : "已对接终端 #" + info.peerEntityId + (info.restored ? "（存档恢复）" : "") + "，正在接收")
                                       + BatteryNote(info);
                        _linkText.color = Skin.OkColor;
                    }
                    else if (info.peerEntityId > 0 && info.peerPlanetId >= 0)
                    {
                        // A peer is chosen but not linked. peerValid true is shown as this hub
                        // lacking grid power, and false as the peer not sending.
                        _linkText.text = info.peerValid
                            ? "已选终端 #" + info.peerEntityId + "，本机未接电网，待生效"
                            : "已选终端 #" + info.peerEntityId + "，对方未在发送状态";
                        _linkText.color = Skin.WarnColor;
                    }
                    else
                    {
                        _linkText.text = "未连接（在下方列表点「连接」）" + BatteryNote(info);
                        _linkText.color = Skin.WarnColor;
                    }
                    break;

                default:
                    _linkText.text = "待机，不参与对接";
                    _linkText.color = Skin.DimColor;
                    break;
            }
        }

        /// <summary>
        /// 蓄电器方向说明：吸收余电时显示电网闲置功率，放电时显示缺口。
        /// </summary>
        private string BatteryNote(HubInfo info)
        {
            // The sign of storageDir picks the note. Positive shows spare grid power (cached idle
            // × 60, or '-'). Negative shows discharging, adding the shortfall only when the cached
            // idle is negative. Zero adds nothing. It depends on _gridIdle set earlier in the same
            // Refresh.
            if (info.storageDir > 0)
                return "    ｜蓄电器：吸收余电 " + (_gridIdleValid ? UI.FmtPower(_gridIdle * 60L) : "-");
            if (info.storageDir < 0)
                return "    ｜蓄电器：放电中" + (_gridIdleValid && _gridIdle < 0 ? "（缺口 " + UI.FmtPower(-_gridIdle * 60L) + "）" : "");
            return "";
        }

        /// <summary>
        /// 填充可对接终端列表，并按当前页把 5 行铺满。
        /// </summary>
        private void RefreshPeers(HubInfo info, HubMode mode)
        {
            // Repopulates the shared _peers list that TurnPage and OnRowClick also read, so their
            // indices match what the rows show until the next refresh.
            HubManager.FillPeers(info, _peers);

            // Example: 0 or 5 peers give 1 page, 6 give 2, and 11 give 3.
            int pages = Mathf.Max(1, (_peers.Count + PerPage - 1) / PerPage);
            // 列表变短时自动退回最后一页，永远不会卡在空白页。
            if (_page >= pages) _page = pages - 1;
            // A list that shrank moves the view back to its last page. The lower clamp keeps a
            // negative page from ever reaching the row index.
            if (_page < 0) _page = 0;

            // Page controls and the page number appear only when there are more than PerPage
            // peers.
            bool paged = _peers.Count > PerPage;
            _btnPrev.gameObject.SetActive(paged);
            _btnNext.gameObject.SetActive(paged);
            _pageText.gameObject.SetActive(paged);
            _pageText.text = paged ? (_page + 1) + "/" + pages : "";

            // 标题随模式换词
            switch (mode)
            {
                case HubMode.Send:
                    _listTitle.text = _peers.Count > 0 ? "已连接的接收端（共 " + _peers.Count + " 台）" : "已连接的接收端（还没有客户端连进来）";
                    break;
                case HubMode.Receive:
                    _listTitle.text = _peers.Count > 0 ? "可用发送终端（点「连接」建立链路）" : "可用发送终端（银河内暂无处于「发送」状态的枢纽）";
                    break;
                default:
                    _listTitle.text = "对接终端（先选择工作模式）";
                    break;
            }

            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                var noteRt = row.note.rectTransform;
                // The note is 262 px wide in Send mode and 158 px otherwise, and it is resized
                // only when its width differs.
                if (!Mathf.Approximately(noteRt.sizeDelta.x, mode == HubMode.Send ? 262f : 158f))
                    noteRt.sizeDelta = new Vector2(mode == HubMode.Send ? 262f : 158f, noteRt.sizeDelta.y);

                // Example: with 7 peers on page 1, rows 0–1 show indices 5 and 6, and rows 2–4 are
                // hidden.
                int idx = _page * PerPage + i;
                if (idx >= _peers.Count)
                {
                    row.holder.SetActive(false);
                    continue;
                }
                var p = _peers[idx];
                row.holder.SetActive(true);
                string where = p.samePlanet ? "本星球" : p.planetName;
                row.name.text = where + "  ·  终端 #" + p.entityId;
                row.name.color = p.connected ? Skin.OkColor : Skin.TextColor;
                // Three note formats: same planet (online state, plus the pool unless peerPool is
                // negative), remote in Send mode (demand and granted energy), and remote in
                // Receive mode (cumulative total).
                if (p.samePlanet)
                {
                    string state = p.online ? "在线" : "未通电";
                    string pool = p.peerPool >= 0 ? "  池 " + UI.FmtEnergy(p.peerPool) : "";
                    row.note.text = "同星球·同一电网  " + state + pool;
                    row.note.color = p.online ? Skin.DimColor : Skin.WarnColor;
                }
                else if (mode == HubMode.Send)
                {
                    string dem = p.demandValid ? "需 " + UI.FmtEnergy(p.demand) : "需求未知";
                    row.note.text = (p.crossStar ? "跨星系" : "同星系") + " · " + dem + " · 得 " + UI.FmtEnergy(p.granted);
                    row.note.color = p.granted > 0 ? Skin.OkColor : Skin.WarnColor;
                }
                else
                {
                    row.note.text = (p.crossStar ? "跨星系" : "同星系") + "  累计 " + UI.FmtEnergy(p.peerTotal);
                    row.note.color = p.crossStar ? Skin.WarnColor : Skin.DimColor;
                }
                if (row.bg != null) row.bg.color = p.connected ? CRowOn : CRow;
                // Rows the player can't act on have no button at all. Label and tint are set only
                // for the visible ones.
                row.btn.gameObject.SetActive(p.selectable);
                if (p.selectable)
                {
                    row.btnLabel.text = p.connected ? "断开" : "连接";
                    row.btnLabel.color = Skin.TextColor;
                    row.btnImg.color = p.connected ? Skin.BtnOnColor : Skin.BtnColor;
                }
            }

        }

        /// <summary>
        /// 模式按钮的视觉：底部下划线 + 文字高亮。选中与否一眼可辨。
        /// </summary>
        private static void SetModeVisual(bool on, Image line, Text label, Color accent)
        {
            // Unselected keeps the accent hue at alpha 0, so the underline vanishes without a
            // colour change. The caption uses TextColor × 0.85, which scales alpha as well.
            if (line != null)
                line.color = on ? accent : new Color(accent.r, accent.g, accent.b, 0f);
            if (label != null)
                label.color = on ? Color.white : Skin.TextColor * 0.85f;
        }

        /// <summary>模式按钮底色：选中用 BtnOnColor，否则 BtnOffColor。</summary>
        private static void SetModeBg(Button btn, bool on)
        {
            // Uses the button's own Image. Missing buttons or images are skipped.
            if (btn == null) return;
            var img = btn.GetComponent<Image>();
            if (img != null) img.color = on ? Skin.BtnOnColor : Skin.BtnOffColor;
        }

        /// <summary>对接终端列表里的一行。</summary>
        private class Row
        {
            /// <summary>
            /// References are set once in BuildRow. RefreshPeers writes through them, and btn stays
            /// bound to its row slot.
            /// </summary>
            public GameObject holder;
            public Image bg;
            public Text name;
            public Text note;
            public Button btn;
            public Text btnLabel;
            public Image btnImg;
        }

        /// <summary>卡槽区里的一格。</summary>
        private class Cell
        {
            /// <summary>
            /// itemId is the item moved and counted. For the lens cell it holds Items.PrimaryLens,
            /// but add, take and count go through the lens helpers.
            /// </summary>
            public int itemId;
            public bool isLens;
            public Image icon;
            public Text name;
            public Text tag;
            public Text count;
            /// <summary>
            /// tagBase is the tag shown while the cell is in use. Otherwise RefreshCells swaps in
            /// "待机", "待连接" or "未启用".
            /// </summary>
            public string tagBase;
            public Button btnAdd;
            public Image btnAddImg;
            public Button btnTake;
            public GameObject holder;
            /// <summary>
            /// isUpgrade routes the buttons to the upgrade calls. always makes the cell count as
            /// needed on any Send link.
            /// </summary>
            public bool isUpgrade;
            public bool always;
            public int addCount = 20;  // 「放入」一键数量
        }
    }
}
