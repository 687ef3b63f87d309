/*
 * Keeps one floating Unity UI window for a single hub entity on the local planet. OpenWindow
 * builds the window once under the overlay canvas, records the planet and entity ids, and forces a
 * refresh. Update then refreshes it every 0.15 s and closes it when the inventory or tech tree is
 * active or game data is gone, and Refresh also closes it when the entity's slot no longer
 * matches. Refresh reads the entity's power exchanger, its network and the HubInfo from
 * HubManager, then writes text and colours for every section. Widgets are created once in Build
 * and afterwards only have their text, colour and visibility changed. The button handlers
 * (SetMode, TurnPage, OnRowClick, AddCell, TakeCell) act through HubManager where needed and end
 * with Refresh(true); all but TurnPage first call ReportState.
 */
using UnityEngine;
using UnityEngine.UI;

namespace EnergyHub
{
    /// <summary>
    /// 枢纽操作窗口。
    /// 坐标系用「自顶向下」：每行 y 值固定。
    /// </summary>
    public class HubWindow : MonoBehaviour
    {
        /// <summary>
        /// Every position below is measured from the panel's top-left in these units, with y
        /// growing downward. Right-aligned pieces such as the close button, page buttons and totals
        /// are written as W minus an offset, so they follow W. Fixed x values, such as the row
        /// button at 476, do not follow W.
        /// </summary>
        private const float W = 640f;
        private const float H = 808f;
        private const int PerPage = 5;            // 每页 5 行，◀▶ 翻页

        // 5 行终端列表：每行 y 值固定（自顶向下）。
        private const float RowY0 = 310f;
        /// <summary>
        /// Row i sits at y = RowY0 + RowStep * i. With PerPage 5 the last row is at 310 + 4 * 40 =
        /// 470 and ends at 506, just above the line4 separator at 510.
        /// </summary>
        private const float RowStep = 40f;
        /// <summary>
        /// Besides the row height, RowH sets the mode button height, the size of the sprite close
        /// button and the x offset of each cell's name label.
        /// </summary>
        private const float RowH = 36f;

        /// <summary>
        /// The single shared window. It is null until Create succeeds, and OpenWindow sets it back
        /// to null when it destroys the old object to rebuild it with loaded skin colours. Every
        /// static entry point goes through it.
        /// </summary>
        private static HubWindow _inst;

        /// <summary>
        /// Exactly PerPage row widget sets, built in Build and reused for every page. Their content
        /// comes from _peers and the current page.
        /// </summary>
        private readonly System.Collections.Generic.List<Row> _rows = new System.Collections.Generic.List<Row>();
        /// <summary>
        /// The three consumable slots, in build order: information matrix, item 1210, lens. Both
        /// RefreshCells and SetCellsVisible walk this list.
        /// </summary>
        private readonly System.Collections.Generic.List<Cell> _cells = new System.Collections.Generic.List<Cell>();
        /// <summary>
        /// Cleared and refilled by HubManager.FillPeers on each Refresh. OnRowClick and
        /// RefreshPeers index it as _page * PerPage + row, so a click acts on the list from the
        /// most recent refresh.
        /// </summary>
        private readonly System.Collections.Generic.List<PeerRow> _peers = new System.Collections.Generic.List<PeerRow>();
        /// <summary>
        /// Zero-based page index. TurnPage wraps it, RefreshPeers clamps it when the list shrinks,
        /// and it is reset to 0 on open and on a mode change.
        /// </summary>
        private int _page;
        /// <summary>
        /// -1 when no local planet existed at open time. Info then returns null and Refresh shows
        /// only the "not initialised" hint.
        /// </summary>
        private int _planetId = -1;
        /// <summary>
        /// An index into the local factory's entityPool. It is only trusted after comparing the
        /// stored EntityData.id with it.
        /// </summary>
        private int _entityId;
        /// <summary>
        /// Counts down by frame time in Update. When it reaches zero or below, a non-forced Refresh
        /// runs and the timer restarts at 0.15 s.
        /// </summary>
        private float _refreshTimer;
        private long _gridIdle;          // 电网富余功率（每次刷新缓存，文案里用）
        /// <summary>
        /// False whenever the exchanger is not on a valid network. Readers then show "-" or treat
        /// the spare power as 0 instead of using a stale _gridIdle.
        /// </summary>
        private bool _gridIdleValid;

        /// <summary>
        /// This component's own RectTransform. It is the parent of every widget and the target
        /// moved by WindowDrag.
        /// </summary>
        private RectTransform _root;
        /// <summary>
        /// All Text and Image fields here are assigned once in Build. Refresh and its helpers only
        /// change their text, colour, size or active state.
        /// </summary>
        private Text _title, _netTag, _gridText, _poolText, _rateText, _totalText, _pendingText;
        private Text _peerStockText, _peerHintText;                  // 接收端：只读的发送端卡槽同步
        private Text _ownStockText;                                  // 塔内存料（关机 / 仅蓄电时只读显示）
        private Image _slotLine;                                     // 卡槽区分割线
        private Text _slotTitle, _linkText, _hintText, _listTitle, _pageText;
        private Image _poolFill;
        private Image _tap;                       // 工作模式色带
        private Image _upLine;                   // 能量池升级区的分割线
        private Text _upTitle, _levelText;         // 能量池级别展示

        /// <summary>
        /// The six grid statistics. They are filled only when the exchanger's network id indexes
        /// netPool; otherwise all six show "-".
        /// </summary>
        private Text _genText, _reqText, _srvText, _stoText, _batText, _expText;
        private Text _chargeText, _dischargeText;
        /// <summary>
        /// One underline, label and button per mode, created by ModeButton. SetModeVisual and
        /// SetModeBg highlight only the set whose mode matches info.mode.
        /// </summary>
        private Image _modeIdleLine, _modeSendLine, _modeRecvLine, _modeBatLine;
        private Text _modeIdleText, _modeSendText, _modeRecvText, _modeBatText;
        private Button _modeIdleBtn, _modeSendBtn, _modeRecvBtn, _modeBatBtn;

        /// <summary>
        /// Hidden unless the peer list holds more than PerPage entries.
        /// </summary>
        private Button _btnPrev, _btnNext;
        /// <summary>
        /// Being static, this survives a rebuild of the window. OpenWindow sets it to the current
        /// frame + 4, and both InventoryOpen and TechTreeOpen report false while Time.frameCount is
        /// at or below it.
        /// </summary>
        private static int _invGraceFrame = -1;       // 背包刚收起那几帧状态还没更新完，
        // 此时按「背包已打开」判会把枢纽窗误关；给一段宽限帧

        private static Color CBar => Skin.PanelBar;
        /// <summary>
        /// These colour shortcuts read Skin on every access, so they pick up values loaded after
        /// the window was built.
        /// </summary>
        private static Color CLine => Skin.LineColor;
        private static Color CRow => Skin.RowColor;
        private static Color CRowOn => Skin.RowOnColor;
        private static Color COrange => Skin.Mode3Color;
        private static Color CViolet => Skin.Mode2Color;

        // ------------------------------------------------------------ 生命周期

        public static bool IsOpen => _inst != null && _inst.gameObject.activeSelf;

        /// <summary>
        /// 打开指定实体的枢纽窗口。
        /// </summary>
        public static void OpenWindow(int entityId)
        {
            // 若窗口是用 Skin 加载之前建出来的，配色会永远停留在旧默认值 —— 这里重建一次
            bool wasReady = Skin.Ready;
            // wasReady is captured before this Load. The rebuild below happens only on the
            // not-ready to ready transition: the old object is destroyed and _inst is set to null
            // so Create builds again with the loaded colours. In every other case the existing
            // window is reused.
            Skin.Load();
            if (_inst != null && !wasReady && Skin.Ready)
            {
                Destroy(_inst.gameObject);
                _inst = null;
            }
            if (_inst == null)
            {
                // Create leaves _inst null when UIRoot or its overlay canvas is missing, so the
                // next check returns without opening anything.
                Create();
            }
            if (_inst == null)
            {
                return;
            }
            // 打开前先收起原版背包（背包开着时本窗口会在 Update 里自动关掉）。
            try
            {
                // Any exception from touching the game's inventory window is swallowed, so opening
                // the hub window never fails on this step.
                UIGame gameUi = UIRoot.instance != null ? UIRoot.instance.uiGame : null;
                if (gameUi != null && gameUi.inventoryWindow != null && gameUi.inventoryWindow.active)
                {
                    gameUi.ShutPlayerInventory();
                }
            }
            catch
            {
            }

            // 背包刚收起的几帧内不判断背包状态
            _invGraceFrame = Time.frameCount + 4;

            // The ids must be set before the refresh below, because Info and TryGetHubEntity read
            // them.
            _inst._entityId = entityId;
            _inst._planetId = GameMain.localPlanet != null ? GameMain.localPlanet.id : -1;
            // A new target starts on the first page of the peer list.
            _inst._page = 0;
            _inst.gameObject.SetActive(true);
            // Moving to the last sibling draws the window above the other overlay-canvas children.
            _inst.transform.SetAsLastSibling();
            // A forced refresh writes the Send-mode hint text immediately instead of waiting for
            // the periodic timer.
            _inst.Refresh(true);
        }

        public static void CloseIfOpen()
        {
            // Closing only deactivates the object. Widgets, ids and the page index stay in place
            // for the next OpenWindow.
            if (_inst != null && _inst.gameObject.activeSelf)
            {
                _inst.gameObject.SetActive(false);
            }
        }

        // ------------------------------------------------------------ 创建

        private static void Create()
        {
            // Without the overlay canvas nothing is created and _inst stays null, which OpenWindow
            // checks for.
            if (UIRoot.instance == null || UIRoot.instance.overlayCanvas == null)
            {
                Plugin.Log.LogWarning("UIRoot 尚未就绪，无法创建窗口");
                return;
            }
            Skin.Load();

            // 挂到 UIRoot.overlayCanvas 下，与原版背包互不为父子，背包开关不会连带影响本窗口。
            Transform parent = UIRoot.instance.overlayCanvas.transform;
            // Creating the object with a RectTransform lets Build cast transform to RectTransform.
            GameObject go = new GameObject("EnergyHubWindow", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Build runs immediately after AddComponent and ends by deactivating the object.
            // OpenWindow is what shows it.
            _inst = go.AddComponent<HubWindow>();
            _inst.Build();
        }

        private void Build()
        {
            _root = (RectTransform)transform;
            // Anchors and pivot at (1,1) make anchoredPosition measure from the canvas's top-right
            // corner to the window's top-right corner. With (-370, -60), the window's right edge
            // is 370 px from the screen's right edge.
            _root.anchorMin = new Vector2(1f, 1f);
            _root.anchorMax = new Vector2(1f, 1f);
            _root.pivot = new Vector2(1f, 1f);
            _root.sizeDelta = new Vector2(W, H);
            _root.anchoredPosition = new Vector2(-370f, -60f);  // 和原版背包同一高度；左缘离背包右缘 ≥16px 不挡原版物品栏

            // 背景面板；皮肤给了 pixelsPerUnitMultiplier 时按它缩放切片边框。
            Image bg = UI.Panel(_root, "bg", 0f, 0f, W, H, Skin.PanelColor, Skin.PanelSprite, Skin.PanelType);
            // The multiplier is applied only when the skin value exceeds 0.01, so a zero or unset
            // value keeps the default.
            if (bg != null && Skin.PanelPPU > 0.01f)
            {
                bg.pixelsPerUnitMultiplier = Skin.PanelPPU;
            }
            // 顶缘独立标题条（sliced）
            if (Skin.TitleBarSprite != null && Skin.TitleBarHeight > 8f)
            {
                // The title bar is drawn only when a sprite exists and its height is over 8 px. It
                // spans the full width W from the top.
                UI.Panel(_root, "titleBar", 0f, 0f, W, Skin.TitleBarHeight, Skin.TitleBarColor,
                         Skin.TitleBarSprite, Image.Type.Sliced);
            }
            // The border colour is the skin's line colour at alpha 0.7. The four 1 px strips are
            // placed on the top, bottom, left and right edges of the W by H panel.
            Color edge = new Color(Skin.LineColor.r, Skin.LineColor.g, Skin.LineColor.b, 0.7f);
            UI.Panel(_root, "edgeT", 0f, 0f, W, 1f, edge);            // 顶边（在标题条之下也保留细线）
            UI.Panel(_root, "edgeB", 0f, H - 1f, W, 1f, edge);        // 底边
            UI.Panel(_root, "edgeL", 0f, 0f, 1f, H, edge);            // 左边
            UI.Panel(_root, "edgeR", W - 1f, 0f, 1f, H, edge);        // 右边
            // 标题行：左标题 + 联机状态
            _title = UI.Label(_root, "title", "星际能量枢纽塔", 34f, 6f, 460f, RowStep, Skin.TitleSize > 0 ? Skin.TitleSize : 20, Skin.TitleColor, TextAnchor.MiddleLeft);
            // Refresh rewrites this label each time, so the status text stays current.
            _netTag = UI.Label(_root, "netTag", MP.StatusText, 178f, 22f, 300f, 18f, 12, Skin.DimColor, TextAnchor.MiddleLeft);

            // 关闭按钮：优先整件克隆原版关闭按钮；没有模板时退回贴图按钮，再退回文字按钮。
            if (Skin.CloseTemplate != null)
            {
                // The clone is parented without keeping world position and is forced active
                // whatever the template's active state was.
                GameObject closeG = Object.Instantiate(Skin.CloseTemplate, _root, false);
                closeG.SetActive(true);
                RectTransform cr = (RectTransform)closeG.transform;
                // With top-left anchors and a centre pivot, the position is derived from the size.
                // For csW = csH = 30 this gives x = 640 - 10 - 15 = 615 and y = -9 - 15 = -24, so
                // the button covers x 600..630 and 9..39 px from the top.
                cr.anchorMin = new Vector2(0f, 1f);
                cr.anchorMax = new Vector2(0f, 1f);
                // 尺寸取模板 rect，最小 30；位置自己算，贴在右上角
                float csW = Mathf.Max(cr.rect.width, 30f);
                float csH = Mathf.Max(cr.rect.height, 30f);
                cr.pivot = new Vector2(0.5f, 0.5f);
                cr.anchoredPosition = new Vector2(W - 10f - csW * 0.5f, -9f - csH * 0.5f);
                // 原版 UIButton 走自己的 onClick；没有时退回 Unity Button onClick。
                UIButton uiBtn = closeG.GetComponent<UIButton>();
                // The game's UIButton delegate receives an argument that is discarded here. If the
                // clone has neither UIButton nor Button, it gets no close handler.
                if (uiBtn != null)
                {
                    uiBtn.onClick += _ => CloseIfOpen();
                }
                else
                {
                    Button uiBtnU = closeG.GetComponent<Button>();
                    if (uiBtnU != null) uiBtnU.onClick.AddListener(CloseIfOpen);
                }
                Plugin.Log.LogInfo("[UI] 关闭按钮已整件克隆原版: " + closeG.name + " size=" + csW.ToString("0") + "x" + csH.ToString("0"));
            }
            else if (Skin.CloseSprite != null)
            {
                // The sprite button is a 36x36 square at x = W - 46 = 594, tinted with CloseTint.
                // Its own caption is empty and a separate "×" label is laid over it.
                Button closeBtn = UI.Btn(_root, "close", "", W - 46f, 8f, RowH, RowH, Skin.CloseTint, Color.white, CloseIfOpen, 14, Skin.CloseSprite);
                Text xText = UI.Label(closeBtn.transform, "xtext", "×", 0f, 0f, RowH, RowH, 18, new Color(1f, 1f, 1f, 0.9f), TextAnchor.MiddleLeft);
                xText.alignment = TextAnchor.MiddleCenter;
                // Stretching the anchors to 0..1 with zero offsets makes the label fill the button
                // whatever size was passed when it was created.
                xText.rectTransform.anchorMin = Vector2.zero;
                xText.rectTransform.anchorMax = Vector2.one;
                xText.rectTransform.offsetMin = Vector2.zero;
                xText.rectTransform.offsetMax = Vector2.zero;
            }
            else
            {
                // Last fallback when the skin has neither a close template nor a close sprite: a
                // 32x30 text button with "×".
                UI.Btn(_root, "close", "×", W - 48f, 10f, 32f, 30f, Skin.BtnColor, Skin.DimColor, CloseIfOpen, 20, Skin.ButtonSprite);
            }

            // 顶部拖动区：挂「整窗口拖动」脚本，拖的是 _root；宽度让开右上角的关闭按钮。
            RectTransform dragArea = UI.Node(_root, "dragArea");
            // The drag strip is 580 x 52, covering the title row while leaving the right 60 px
            // free, so clicks on the close button (x 600..630) are not taken by dragging.
            UI.Rect(dragArea, 0f, 0f, W - 60f, 52f);
            Image dragImg = dragArea.gameObject.AddComponent<Image>();
            dragImg.sprite = UI.White;
            // The image is fully transparent but keeps raycastTarget, so the invisible strip still
            // receives the pointer events that WindowDrag needs.
            dragImg.color = new Color(0f, 0f, 0f, 0.0f);
            dragImg.raycastTarget = true;
            // Dragging moves _root, which means the whole window rather than just this strip.
            dragArea.gameObject.AddComponent<WindowDrag>().target = _root;

            // 工作模式色带 y=52 h=4，下方固定分割线
            _tap = UI.Panel(_root, "tap", 18f, 52f, W - 36f, 4f, Skin.BtnOffColor);
            UI.Panel(_root, "line0", 18f, 58f, W - 36f, 1f, CLine);

            // ---- 关键数字区
            UI.Label(_root, "lblNet", "电网信息", 28f, 64f, 120f, 22f, 14, Skin.DimColor, TextAnchor.MiddleLeft);
            _gridText = UI.Label(_root, "valGrid", "-", 116f, 64f, 500f, 22f, 14, Skin.TextColor, TextAnchor.MiddleLeft);

            // The statistics are laid out as two columns: labels at x 28 and 330, values at 116
            // and 418, on rows y 88, 110 and 132, 22 px apart.
            UI.Label(_root, "lblGen", "发电功率", 28f, 88f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            _genText = UI.Label(_root, "valGen", "-", 116f, 88f, 200f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);
            UI.Label(_root, "lblReq", "需求功率", 330f, 88f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            _reqText = UI.Label(_root, "valReq", "-", 418f, 88f, 200f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);

            UI.Label(_root, "lblSrv", "实际供电", 28f, 110f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            _srvText = UI.Label(_root, "valSrv", "-", 116f, 110f, 200f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);
            UI.Label(_root, "lblSto", "电网储量", 330f, 110f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            _stoText = UI.Label(_root, "valSto", "-", 418f, 110f, 200f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);

            UI.Label(_root, "lblBat", "电池充放", 28f, 132f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            _batText = UI.Label(_root, "valBat", "-", 116f, 132f, 200f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);
            UI.Label(_root, "lblExp", "输出功率", 330f, 132f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            _expText = UI.Label(_root, "valExp", "-", 418f, 132f, 200f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);

            // 能量池 y=158：进度条 + 「已存储 / 总量  占比」
            UI.Panel(_root, "line1", 18f, 158f, W - 36f, 1f, CLine);
            UI.Label(_root, "lblPool", "能量池", 28f, 164f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            UI.Panel(_root, "poolBg", 116f, 168f, 300f, 14f, CBar);
            // Background and fill share the same 300x14 rect. The fill's type is checked after
            // creation because Refresh has two paths: fillAmount when the image is Filled,
            // otherwise a width change.
            _poolFill = UI.Panel(_root, "poolFill", 116f, 168f, 300f, 14f, Skin.AccentColor, Skin.BarSprite, Image.Type.Filled);
            if (_poolFill.type == Image.Type.Filled)
            {
                _poolFill.fillMethod = Image.FillMethod.Horizontal;
                _poolFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            }
            _poolText = UI.Label(_root, "poolVal", "-", 424f, 164f, 202f, 22f, 12, Skin.TextColor, TextAnchor.MiddleLeft);

            UI.Label(_root, "lblCharge", "充能功率", 28f, 186f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            // The "0" default matches what Refresh shows when the per-tick exchange is zero.
            _chargeText = UI.Label(_root, "valCharge", "0", 116f, 186f, 200f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);
            UI.Label(_root, "lblDis", "放能功率", 330f, 186f, 84f, 22f, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            _dischargeText = UI.Label(_root, "valDis", "0", 418f, 186f, 200f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);

            // 工作模式 4 颗按钮 y=214；选中的按钮下方画模式色下划线
            UI.Panel(_root, "line2", 18f, 212f, W - 36f, 1f, CLine);
            UI.Label(_root, "lblMode", "工作模式", 28f, 220f, 120f, 24f, 14, Skin.DimColor, TextAnchor.MiddleLeft);
            // Mode buttons are 112 px wide at x 116, 234, 352 and 470, one every 118 px. The
            // on-screen order is Idle, Battery, Send, Receive, and each lambda calls SetMode with
            // its mode.
            _modeIdleBtn = ModeButton("mIdle", "关机", 116f, 214f, () => SetMode(HubMode.Idle), out _modeIdleLine, out _modeIdleText);
            _modeBatBtn = ModeButton("mBat", "仅蓄电", 234f, 214f, () => SetMode(HubMode.Battery), out _modeBatLine, out _modeBatText);
            _modeSendBtn = ModeButton("mSend", "发送能量", 352f, 214f, () => SetMode(HubMode.Send), out _modeSendLine, out _modeSendText);
            _modeRecvBtn = ModeButton("mRecv", "接收能量", 470f, 214f, () => SetMode(HubMode.Receive), out _modeRecvLine, out _modeRecvText);

            // 对接目标 y=256
            UI.Label(_root, "lblLink", "对接状态", 28f, 256f, 120f, 22f, 14, Skin.DimColor, TextAnchor.MiddleLeft);
            _linkText = UI.Label(_root, "valLink", "-", 116f, 256f, 500f, 22f, 14, Skin.TextColor, TextAnchor.MiddleLeft);

            // ---- 对接终端列表
            UI.Panel(_root, "line3", 18f, 280f, W - 36f, 1f, CLine);
            _listTitle = UI.Label(_root, "lblList", "对接终端", 28f, 284f, 380f, 26f, 14, Skin.DimColor, TextAnchor.MiddleLeft);
            // The page label is right-aligned ending at x 456. The ◀ and ▶ buttons follow at 462
            // and 494 and step the page by -1 and +1 through TurnPage.
            _pageText = UI.Label(_root, "page", "-", W - 240f, 284f, 56f, 26f, 12, Skin.DimColor, TextAnchor.MiddleRight);
            _btnPrev = UI.Btn(_root, "pgPrev", "◀", W - 178f, 286f, 28f, 24f, Skin.BtnColor, Skin.TextColor, () => TurnPage(-1), 11, Skin.ButtonSprite);
            _btnNext = UI.Btn(_root, "pgNext", "▶", W - 146f, 286f, 28f, 24f, Skin.BtnColor, Skin.TextColor, () => TurnPage(1), 11, Skin.ButtonSprite);

            // Rows are created once. RefreshPeers fills and shows only as many as the current page
            // needs.
            for (int i = 0; i < PerPage; i++)
            {
                _rows.Add(BuildRow(i));
            }

            // ---- 底部统计：传输速率 / 累计
            UI.Panel(_root, "line4", 18f, 510f, W - 36f, 1f, CLine);
            _rateText = UI.Label(_root, "rate", "传输速率  -", 20f, 514f, 320f, 22f, 13, Skin.TextColor, TextAnchor.MiddleLeft);
            _totalText = UI.Label(_root, "total", "累计  -", W - 300f, 514f, 280f, 22f, 12, Skin.DimColor, TextAnchor.MiddleRight);

            // 消耗物品卡槽 —— 信息矩阵 / 空间翘曲器 / 引力透镜
            _slotLine = UI.Panel(_root, "line5", 18f, 540f, W - 36f, 1f, CLine);
            _slotTitle = UI.Label(_root, "lblSlot", "消耗物品卡槽", 28f, 544f, 420f, 22f, 14, Skin.DimColor, TextAnchor.MiddleLeft);
            // Shared by two modes. Send shows the consumption line and Receive shows pending
            // energy. RefreshCells hides it in Idle and Battery.
            _pendingText = UI.Label(_root, "pending", "-", W - 320f, 544f, 280f, 22f, 12, Skin.DimColor, TextAnchor.MiddleRight);
            // 接收端只读的发送端存料同步
            _peerStockText = UI.Label(_root, "peerStock", "", 28f, 568f, W - 48f, 24f, 13, Skin.TextColor, TextAnchor.MiddleLeft);
            _peerHintText = UI.Label(_root, "peerHint", "", 34f, 596f, 566f, 44f, 12, Skin.WarnColor, TextAnchor.MiddleLeft); // 说明（自动换行）
            _peerHintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _peerHintText.verticalOverflow = VerticalWrapMode.Overflow;   // ★ 高度可以溢出
            _peerHintText.alignment = TextAnchor.UpperLeft;
            // 塔内存料（关机 / 仅蓄电时显示）
            _ownStockText = UI.Label(_root, "ownStock", "", 28f, 570f, W - 52f, RowStep, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            _ownStockText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _ownStockText.verticalOverflow = VerticalWrapMode.Overflow;   // ★ 高度可以溢出
            _ownStockText.alignment = TextAnchor.UpperLeft;
            // 三个料位：同星系矩阵 / 跨星系空间翘曲器 / 引力透镜
            _cells.Add(BuildCell(Items.InformationMatrix, false, "同星系", 566f));
            _cells.Add(BuildCell(1210, false, "跨星系", 594f));
            _cells.Add(BuildCell(Items.PrimaryLens, true, "跨星系", 622f));

            // ---- 枢纽机体升级区（只读：级别 / 容量；升级靠科技树）
            _upLine = UI.Panel(_root, "line6", 18f, 654f, W - 36f, 1f, CLine);
            // The level line below is read-only. Refresh fills it through RefreshUpgrade from
            // HubInfo.level.
            _upTitle = UI.Label(_root, "lblUp", "能量池", 28f, 658f, 64f, 24f, 14, Skin.DimColor, TextAnchor.MiddleLeft);
            _levelText = UI.Label(_root, "level", "-", 96f, 658f, W - 128f, 24f, 12, Skin.TextColor, TextAnchor.MiddleLeft);
            UI.Label(_root, "upTip", "升级：科技 → 升级页「能量池扩容」", 28f, 684f, 560f, 20f, 11, Skin.DimColor, TextAnchor.MiddleLeft);

            // The hint block spans y 758 to 802, inside the 808 px panel. It wraps horizontally
            // and may overflow vertically if the text runs long.
            _hintText = UI.Label(_root, "hint", "", 34f, 758f, W - 68f, 44f, 11, Skin.DimColor, TextAnchor.MiddleLeft);
            _hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _hintText.verticalOverflow = VerticalWrapMode.Overflow;   // ★ 高度可以溢出
            _hintText.alignment = TextAnchor.UpperLeft;

            // The window is built hidden; OpenWindow is what activates it.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// The underline starts transparent, 96 px wide, inset 8 px and placed right under the
        /// button at y + RowH. The label is the button's child Text, so SetModeVisual can recolour
        /// it directly.
        /// </summary>
        private Button ModeButton(string name, string text, float x, float y, System.Action onClick, out Image line, out Text label)
        {
            Button btn = UI.Btn(_root, name, text, x, y, 112f, RowH, Skin.BtnColor, Skin.TextColor, onClick, 14, Skin.ButtonSprite);
            line = UI.Panel(_root, name + "Line", x + 8f, y + RowH, 96f, 3f, new Color(0f, 0f, 0f, 0f));
            label = btn.GetComponentInChildren<Text>();
            return btn;
        }

        private Row BuildRow(int i)
        {
            // For example, i = 2 gives y = 310 + 40 * 2 = 390.
            float y = RowY0 + RowStep * i;
            RectTransform holder = UI.Node(_root, "row" + i);
            UI.Rect(holder, 20f, y, W - 40f, RowH);

            Row row = new Row();
            row.holder = holder.gameObject;
            // Rows start hidden. RefreshPeers activates a row only when the page has a peer for
            // that slot.
            row.holder.SetActive(false);
            row.bg = UI.Panel(holder, "bg", 0f, 0f, W - 40f, RowH, CRow);
            row.name = UI.Label(holder, "name", "-", 8f, 0f, 300f, RowH, 14, Skin.TextColor, TextAnchor.MiddleLeft);
            row.note = UI.Label(holder, "note", "", 312f, 0f, 158f, RowH, 12, Skin.DimColor, TextAnchor.MiddleLeft);
            int idx = i;
            // The click passes the row's on-screen slot 0..4. OnRowClick adds the page offset to
            // find the peer.
            row.btn = UI.Btn(holder, "link", "连接", 476f, 3f, 110f, 30f, Skin.BtnColor, Skin.TextColor, () => OnRowClick(idx), 13, Skin.ButtonSprite);
            row.btnLabel = row.btn.GetComponentInChildren<Text>();
            // The label and image are cached so RefreshPeers can restyle the button without a
            // component lookup on every refresh.
            row.btnImg = row.btn.GetComponent<Image>();
            return row;
        }

        private Cell BuildCell(int itemId, bool isLens, string tag, float y)
        {
            // The holder is named after the item id, or "lens" for the lens cell.
            RectTransform holder = UI.Node(_root, "cell-" + (isLens ? "lens" : itemId.ToString()));
            UI.Rect(holder, 20f, y, W - 40f, 28f);

            Cell cell = new Cell();
            cell.itemId = itemId;
            cell.isLens = isLens;
            cell.holder = holder.gameObject;
            cell.tagBase = tag;

            // 一行：图标 x=2，名称 x=36，标签 x=190，数量 x=292，放入 x=416，取出 x=504
            UI.Panel(holder, "bg", 0f, 0f, W - 40f, 28f, new Color(0.09f, 0.14f, 0.19f, 0.5f));
            cell.icon = UI.Icon(holder, "icon", 2f, 1f, 26f, Items.Icon(itemId));
            // The name starts at x = RowH (36), just right of the 26 px icon at x 2.
            cell.name = UI.Label(holder, "name", isLens ? Items.LensLabel : Items.Name(itemId),
                     RowH, 0f, 150f, 28f, 13, Skin.TextColor, TextAnchor.MiddleLeft);
            cell.tag = UI.Label(holder, "tag", tag, 190f, 0f, 100f, 28f, 11, Skin.DimColor, TextAnchor.MiddleLeft);
            cell.count = UI.Label(holder, "count", "× 0", 292f, 0f, 120f, 28f, 13, Skin.TextColor, TextAnchor.MiddleLeft);
            // The caption uses addCount's value at build time (20). The lambda reads cell.addCount
            // when clicked, so a later change affects the amount but not the caption.
            cell.btnAdd = UI.Btn(holder, "add", "放入 " + cell.addCount.ToString(),
                                 416f, 2f, 82f, 24f, Skin.BtnColor, Skin.TextColor,
                                 () => AddCell(cell, cell.addCount), 11, Skin.ButtonSprite);
            cell.btnAddImg = cell.btnAdd.GetComponent<Image>();
            // Take passes no amount; HubManager decides how many to return.
            cell.btnTake = UI.Btn(holder, "take", "取出", 504f, 2f, 66f, 24f, Skin.BtnColor, Skin.DimColor, () => TakeCell(cell), 11, Skin.ButtonSprite);
            return cell;
        }

        // ------------------------------------------------------------ 操作
        // 当前窗口对应的枢纽数据
        private HubInfo Info => _planetId < 0 ? null : HubManager.Get(_planetId, _entityId);

        private void SetMode(HubMode m)
        {
            // Without hub data the click does nothing, not even a refresh.
            HubInfo info = Info;
            if (info == null) return;
            // The mode is stored as an int on HubInfo and read back with a cast in Refresh.
            info.mode = (int)m;
            // Choosing any mode other than Receive while a peer planet is recorded drops that link
            // through HubManager.Disconnect.
            if (m != HubMode.Receive && info.peerPlanetId >= 0)
            {
                HubManager.Disconnect(info);
            }
            // The peer list means something different in each mode, so the view returns to its
            // first page.
            _page = 0;
            HubManager.ReportState(info);
            Refresh(true);
        }

        private void TurnPage(int dir)
        {
            // pages is the ceiling of count / PerPage, at least 1. With 12 peers, pages = 3; from
            // page 0 with dir -1, (0 - 1 + 3) % 3 = 2 wraps to the last page. Adding pages keeps
            // the operand of % non-negative.
            int pages = Mathf.Max(1, (_peers.Count + PerPage - 1) / PerPage);
            _page = (_page + dir + pages) % pages;
            Refresh(true);
        }

        private void OnRowClick(int i)
        {
            HubInfo info = Info;
            if (info == null) return;
            // For example, page 1 and row 2 give index 7. Indexes outside the list from the last
            // refresh are ignored.
            int index = _page * PerPage + i;
            if (index < 0 || index >= _peers.Count)
            {
                return;
            }
            PeerRow row = _peers[index];
            // Rows that are not selectable already have their button hidden by RefreshPeers. This
            // popup covers a click that reaches here anyway.
            if (!row.selectable)
            {
                UIRealtimeTip.Popup("该终端是对方连过来的（或不可连接），不能在这里再点一次", true);
                return;
            }
            // The peer's mode is read with PeekMode only for the log line; it does not affect the
            // branch taken.
            Plugin.Log.LogInfo("[连接点击] 本机 #" + info.entityId + "@星球" + info.planetId + "（mode=" + info.mode + "）→ 终端 #" + row.entityId + "@星球" + row.planetId + " 对端mode=" + HubManager.PeekMode(row.planetId, row.entityId));
            // A connected row toggles to a disconnect. Otherwise Connect is tried, and a false
            // result is reported as the peer no longer being in Send mode.
            if (row.connected)
            {
                HubManager.Disconnect(info);
                UIRealtimeTip.Popup("已断开与终端 #" + row.entityId + " 的连接", true);
            }
            else if (HubManager.Connect(info, row.planetId, row.entityId))
            {
                UIRealtimeTip.Popup("已连接发送终端 #" + row.entityId + "（" + row.planetName + (row.crossStar ? "，跨星系" : "，同星系") + "）", true);
            }
            else
            {
                Plugin.Log.LogInfo("[连接点击] 连接失败 → 终端 #" + row.entityId + "@星球" + row.planetId + "（对端已不是「发送能量」状态，mode=" + HubManager.PeekMode(row.planetId, row.entityId) + "）");
                UIRealtimeTip.Popup("连接失败：该终端已不是「发送能量」状态", true);
            }
            // The state is reported after either outcome, and the forced refresh redraws the list
            // with the new connected flags.
            HubManager.ReportState(info);
            Refresh(true);
        }

        // ------------------------------------------------------------ 消耗品卡槽：放入 / 取出耗材

        private bool TryGetHubEntity(out PlanetFactory factory, out EntityData ed)
        {
            // Returns true only when the local factory exists, _entityId is inside entityPool, and
            // that slot's id still equals _entityId. Otherwise ed is left at its default.
            factory = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            ed = default;
            if (factory == null || factory.entityPool == null || _entityId >= factory.entityPool.Length) return false;
            ed = factory.entityPool[_entityId];
            return ed.id == _entityId;
        }

        private void AddCell(Cell cell, int n)
        {
            // If the entity has gone, the click is ignored without a popup or refresh.
            if (!TryGetHubEntity(out PlanetFactory factory, out EntityData ed)) return;
            HubInfo info = Info;

            string name = cell.isLens ? Items.LensLabel : Items.Name(cell.itemId);
            // With no hub data the mode falls back to Idle for the message, but the gate below
            // needs non-null info, so the add is then attempted without the mode check.
            HubMode m = info != null ? (HubMode)info.mode : HubMode.Idle;
            // 当前模式 / 链路用不到这种耗材时放入会被拒绝，这里给出明确提示
            if (info != null && !CellActive(info, cell, m))
            {
                // Idle, Battery and Receive each have a reason text. In Send mode why is null, and
                // the popup says the current link does not use this item instead.
                string why = m == HubMode.Receive ? "接收端不消耗任何耗材（矩阵 / 翘曲器 / 透镜都由发送端出）"
                           : m == HubMode.Battery ? "仅蓄电模式不消耗耗材"
                           : m == HubMode.Idle ? "关机时不消耗物品"
                           : null;
                UIRealtimeTip.Popup(why != null ? why + "：先把模式切到「发送能量」再放料"
                                                : "当前链路用不到" + name + (cell.itemId == Items.InformationMatrix ? "（同星系链路才消耗）" : "（跨星系链路才消耗）"));
                return;
            }
            // 普通物品按背包现有数量尽量放入；透镜按 n 放入
            int want = System.Math.Max(n, HubManager.BagCount(cell.itemId));
            int moved = cell.isLens ? HubManager.AddLens(factory, ed.storageId, n)
                                    : HubManager.AddItem(factory, ed.storageId, cell.itemId, want);
            if (moved > 0)
            {
                // Only a positive move is recorded as a slot change, with a positive delta.
                HubManager.NoteSlotDelta(info, cell.itemId, cell.isLens, moved);
                UIRealtimeTip.Popup("已放入" + name + " ×" + moved);
            }
            else
            {
                // On failure the bag is counted again: items still in the bag mean the slot is
                // full, an empty bag means nothing to put in. Slot details go to the log.
                int bag = HubManager.BagCount(cell.itemId);
                UIRealtimeTip.Popup(bag > 0
                    ? "卡槽放不下" + name + "（卡槽已满）"
                    : "背包里没有" + name);
                Plugin.Log.LogInfo("[放入失败] " + name + (cell.isLens ? " | " + HubManager.LensDebug(factory, ed.storageId)
                                                                       : " itemId=" + cell.itemId + " 背包=" + bag + " 卡槽余量=" + HubManager.SlotRoom(factory, ed.storageId, cell.itemId)) + " | " + Items.Summary);
            }
            // Both success and failure report state and force a redraw, so counts and popups stay
            // consistent.
            HubManager.ReportState(info);
            Refresh(true);
        }

        private void TakeCell(Cell cell)
        {
            if (!TryGetHubEntity(out PlanetFactory factory, out EntityData ed)) return;
            HubInfo info = Info;
            string name = cell.isLens ? Items.LensLabel : Items.Name(cell.itemId);
            // The lens cell and item cells use separate take calls. A positive result is recorded
            // as a negative slot delta, and a zero result gives the "nothing in slot" popup.
            int back = cell.isLens ? HubManager.TakeLens(factory, ed.storageId) : HubManager.TakeItem(factory, ed.storageId, cell.itemId);
            if (back > 0 && info != null) HubManager.NoteSlotDelta(info, cell.itemId, cell.isLens, -back);
            UIRealtimeTip.Popup(back > 0 ? "已取回" + name + " ×" + back : "卡槽里没有这种物品");
            if (info != null) HubManager.ReportState(info);
            Refresh(true);
        }

        // ------------------------------------------------------------ 刷新

        private static bool InventoryOpen()
        {
            // Returns false when the game UI or its inventory window is missing, during the grace
            // frames, or when reading active throws.
            UIRoot root = UIRoot.instance;
            UIGame gameUi = root != null ? root.uiGame : null;
            if (gameUi == null || gameUi.inventoryWindow == null)
            {
                return false;
            }
            // 宽限帧内背包状态可能还没更新，此时看 active 会误判为「背包已开、本窗口该关掉」
            if (Time.frameCount <= _invGraceFrame)
            {
                return false;
            }
            try
            {
                return gameUi.inventoryWindow.active;
            }
            catch
            {
            }
            return false;
        }

        // 科技树；和上面背包一样，宽限帧内视为未开。
        private static bool TechTreeOpen()
        {
            // Uses the same _invGraceFrame as the inventory check, so both are ignored during the
            // four frames after OpenWindow.
            UIRoot root = UIRoot.instance;
            UIGame gameUi = root != null ? root.uiGame : null;
            if (gameUi == null || gameUi.techTree == null)
            {
                return false;
            }
            if (Time.frameCount <= _invGraceFrame)
            {
                return false;
            }
            try
            {
                return gameUi.techTree.active;
            }
            catch
            {
            }
            return false;
        }

        private void Update()
        {
            // The early return keeps every check below from running while the window is hidden.
            if (!gameObject.activeSelf)
            {
                return;
            }
            // 原版背包 / 科技树打开时本窗口让位关闭；不在星球上或未进存档时也关闭。
            bool invOpen = InventoryOpen();
            bool techOpen = TechTreeOpen();
            // Any one of these conditions closes the window, and the next OpenWindow has to show
            // it again.
            if (GameMain.data == null || GameMain.localPlanet == null || invOpen || techOpen)
            {
                CloseIfOpen();
                return;
            }
            // At 60 fps, deltaTime is about 0.0167, so a refresh runs roughly every 9 frames. A
            // non-forced refresh leaves the Send-mode hint text untouched.
            _refreshTimer -= Time.deltaTime;
            if (_refreshTimer <= 0f)
            {
                _refreshTimer = 0.15f;
                Refresh(false);
            }
        }

        private void Refresh(bool force)
        {
            HubInfo info = Info;
            if (info == null)
            {
                // Only the hint changes here; every other widget keeps the values from the last
                // successful refresh.
                _hintText.text = "该枢纽数据尚未初始化，请稍候或重新放置。";
                return;
            }
            PlanetFactory factory = GameMain.localPlanet != null ? GameMain.localPlanet.factory : null;
            PowerSystem power = factory != null ? factory.powerSystem : null;
            // Without a power system the refresh stops but the window stays open.
            if (power == null)
            {
                return;
            }
            // 实体被回收（挖塔 / 换物品）的一帧里 excPool[powerExcId] 可能已经被置无效或被别的实体占用：
            // 直接读它会读到另一座塔的电网/能量池而不自知。powerExcId 为 0 = 未接电网。
            if (factory.entityPool == null || _entityId >= factory.entityPool.Length)
            {                                                                // ★ 实体已不在，关闭窗口
                CloseIfOpen(); return;
            }
            EntityData ed = factory.entityPool[_entityId];
            // A slot now holding another entity, an exchanger id of 0 or less, or an id outside
            // excPool all close the window instead of showing another tower's data.
            if (ed.id != _entityId || ed.powerExcId <= 0 || ed.powerExcId >= power.excPool.Length)
            {
                CloseIfOpen(); return;
            }
            PowerExchangerComponent exc = power.excPool[ed.powerExcId];
            // The network is treated as live only when the exchanger reports a network id above
            // zero.
            bool netLive = exc.networkId > 0;

            if (_netTag != null) _netTag.text = MP.StatusText;
            _gridText.text = netLive ? "已接入电网  #" + exc.networkId : "未接入电网（需连接到电力网络）";
            _gridText.color = netLive ? Skin.TextColor : Skin.WarnColor;

            // 有权威数据时直接读本地组件；否则用同步来的缓存值（不超过池子上限）
            long pool = MP.Authoritative ? exc.currPoolEnergy : System.Math.Min(info.cachedPool, System.Math.Max(exc.maxPoolEnergy, 0L));
            // A maximum of 0 gives ratio 0, and the result is clamped to 0..1. For pool 3e9 of 4e9
            // the ratio is 0.75: 75% text, a 225 px bar in the non-Filled path, and a colour 75%
            // of the way from WarnColor to AccentColor.
            float ratio = exc.maxPoolEnergy > 0 ? (float)pool / exc.maxPoolEnergy : 0f;
            ratio = Mathf.Clamp01(ratio);
            if (_poolFill.type == Image.Type.Filled)
            {
                _poolFill.fillAmount = ratio;
            }
            else
            {
                _poolFill.rectTransform.sizeDelta = new Vector2(300f * ratio, 14f);
            }
            _poolFill.color = Color.Lerp(Skin.WarnColor, Skin.AccentColor, ratio);
            _poolText.text = UI.FmtEnergy(pool) + " / " + UI.FmtEnergy(exc.maxPoolEnergy)
                           + "  " + Mathf.RoundToInt(ratio * 100f) + "%";

            // 充能/放能：有权威数据时读本地组件，否则用同步来的 netExcPerTick
            long nt = MP.Authoritative ? exc.currEnergyPerTick : info.netExcPerTick;   // ★ 都是 J/tick
            // Multiplying by 60 turns the per-tick figure into the per-second value passed to
            // FmtPower: nt = 500000 gives 30,000,000. A positive nt shows as charge, a negative
            // one as discharge, and zero shows "0" on both.
            _chargeText.text = nt > 0 ? UI.FmtPower(nt * 60L) : "0";
            _dischargeText.text = nt < 0 ? UI.FmtPower(-nt * 60L) : "0";
            // Both labels use OkColor only when the network is live and energy is actually moving;
            // otherwise both use WarnColor.
            Color cc = netLive && nt != 0 ? Skin.OkColor : Skin.WarnColor;
            _chargeText.color = cc;
            _dischargeText.color = cc;

            // 电网数字：发电 / 需求 / 实际供电 / 储量 / 蓄电器充放 / 输出
            if (netLive && exc.networkId > 0 && exc.networkId < power.netPool.Length)
            {
                PowerNetwork net = power.netPool[exc.networkId];
                long batterySend = net.energyAccumulated + net.energyExchanged;   // ≥0 显示为充电，<0 显示为放电
                long exportRate = net.energyExport > 0 ? net.energyExport : 0;
                _genText.text = UI.FmtPower(net.energyCapacity * 60L);
                _reqText.text = UI.FmtPower(net.energyRequired * 60L);
                // Served power includes the battery term, so charging adds to the shown supply and
                // discharging subtracts from it.
                _srvText.text = UI.FmtPower((net.energyServed + batterySend) * 60L);
                _stoText.text = UI.FmtEnergy(net.energyStored);
                _batText.text = (batterySend >= 0 ? "充电 " : "放电 ") + UI.FmtPower(System.Math.Abs(batterySend) * 60L);
                _batText.color = batterySend >= 0 ? Skin.OkColor : Skin.WarnColor;
                _expText.text = exportRate > 0 ? UI.FmtPower(exportRate * 60L) : "-";
                // Spare power per tick, which can be negative. For example, capacity 1000 and
                // demand 1200 give -200, which BatteryNote shows as a 12000 gap after ×60. The
                // Battery rate text uses it only when positive storage flow is reported.
                _gridIdle = net.energyCapacity - net.energyRequired;
                _gridIdleValid = true;
            }
            else
            {
                _genText.text = "-"; _reqText.text = "-"; _srvText.text = "-";
                _stoText.text = "-"; _batText.text = "-"; _expText.text = "-";
                _batText.color = Skin.TextColor;
                _gridIdleValid = false;
            }

            // 工作模式行
            HubMode mode = (HubMode)info.mode;
            // 顶部色带随工作模式变色
            if (_tap != null)
            {
                // The mapping is Receive → Mode3, Send → Mode2, Idle → ModeOff, and anything else
                // (Battery) → Mode1. The same colours are used by the mode underlines and button
                // backgrounds below.
                _tap.color = mode == HubMode.Receive ? Skin.Mode3Color
                              : mode == HubMode.Send ? Skin.Mode2Color
                              : mode == HubMode.Idle ? Skin.ModeOffColor : Skin.Mode1Color;
            }
            SetModeVisual(mode == HubMode.Idle, _modeIdleLine, _modeIdleText, Skin.ModeOffColor);
            SetModeVisual(mode == HubMode.Battery, _modeBatLine, _modeBatText, Skin.Mode1Color);
            SetModeVisual(mode == HubMode.Send, _modeSendLine, _modeSendText, Skin.Mode2Color);
            SetModeVisual(mode == HubMode.Receive, _modeRecvLine, _modeRecvText, Skin.Mode3Color);
            // 有按钮贴图时，选中的按钮把自身贴图染成浅色模式色
            if (Skin.ButtonSprite != null)
            {
                // Skipped when the skin has no button sprite; the button images then keep the
                // colour they were built with.
                SetModeBg(_modeIdleBtn, mode == HubMode.Idle, Skin.ModeOffColor);
                SetModeBg(_modeBatBtn, mode == HubMode.Battery, Skin.Mode1Color);
                SetModeBg(_modeSendBtn, mode == HubMode.Send, Skin.Mode2Color);
                SetModeBg(_modeRecvBtn, mode == HubMode.Receive, Skin.Mode3Color);
            }

            // 对接目标
            RefreshLinkText(info, mode);

            // 接收端：刷新发送端卡槽的只读同步。接收端不消耗任何耗材 —— 料由配对的发送端提供
            RefreshPeerStock(info, mode);

            // 传输速率与连接
            switch (mode)
            {
                case HubMode.Send:
                    // Checked in order: no receiver, then fxTarget below 0.5, where the text
                    // depends on whether fxReason contains "接入", then the consumable-starved
                    // states. While starved, a rate below 1 is shown as stopped and any higher
                    // rate as throttled.
                    if (!info.linked)
                    {
                        _rateText.text = "传输速率  0 W    （无接收端，仅蓄电器）";
                        _rateText.color = Skin.WarnColor;
                    }
                    else if (info.fxTarget < 0.5f)
                    {
                        // 没接电网或电网无余电时星际投递走不动 —— 明说，别让人以为是链路没配好
                        _rateText.text = "传输速率  0 W    ⚠ " + (info.fxReason != null && info.fxReason.Contains("接入") ? "未接入电网" : "电网无空闲能量");
                        _rateText.color = Skin.WarnColor;
                    }
                    else
                    {
                        string need = info.starveNeed ?? "耗材";
                        _rateText.text = info.itemStarved
                            ? (info.ratePerSecond < 1f
                                ? "传输速率  0 W    ⚠ 缺" + need + "·已停机"
                                : "传输速率  " + UI.FmtPower(info.ratePerSecond) + "  ⚠ 缺" + need + "·限速")
                            : "传输速率  " + UI.FmtPower(info.ratePerSecond) + "    →  " + info.receiverCount + " 条链路";
                        _rateText.color = info.itemStarved ? Skin.WarnColor : Skin.OkColor;
                    }
                    break;
                case HubMode.Receive:
                    _rateText.text = "接收速率  " + UI.FmtPower(info.ratePerSecond) + "    →  本地电网";
                    _rateText.color = info.linked ? Skin.OkColor : Skin.WarnColor;
                    break;
                case HubMode.Battery:
                    // The sign of storageDir picks charging, discharging or standby. The charging
                    // figure is the cached spare power ×60, or 0 when it is not valid.
                    if (info.storageDir > 0)
                    {
                        _rateText.text = "仅蓄电  正在充电  " + UI.FmtPower((_gridIdleValid ? _gridIdle : 0) * 60L) + "  →  池子";
                        _rateText.color = Skin.OkColor;
                    }
                    else if (info.storageDir < 0)
                    {
                        _rateText.text = "仅蓄电  正在放电  池子  →  本地电网";
                        _rateText.color = Skin.OkColor;
                    }
                    else
                    {
                        _rateText.text = "仅蓄电  待机（电网没有余电 / 池子已满）";
                        _rateText.color = Skin.DimColor;
                    }
                    break;
                default:
                    _rateText.text = "传输速率  0 W    （关机）";
                    _rateText.color = Skin.DimColor;
                    break;
            }
            _totalText.text = "累计发送  " + UI.FmtEnergy(info.totalSent) + "        累计接收  " + UI.FmtEnergy(info.totalReceived);

            // 对接终端列表
            RefreshPeers(info, mode);

            // 消耗物品卡槽区
            RefreshCells(factory, ed, info, mode);

            // 枢纽机体升级区（只读）：级别 / 能量池容量 / 充放速率
            RefreshUpgrade(factory, ed, info);

            // The per-item cost is shown in GJ with one decimal: a cost of 2,500,000,000 gives
            // "2.5". Other modes show the energy still pending for this planet and entity.
            if (mode == HubMode.Send)
            {
                long cost = C.EnergyPerItemAt(info.level);
                _pendingText.text = "消耗 " + (cost / 1e9).ToString("0.0") + " GJ/个 · 本秒 -" + info.chargedLastSec;
                _pendingText.color = info.chargedLastSec > 0 ? Skin.AccentColor : Skin.DimColor;
            }
            else
            {
                long pending = HubManager.GetPending(_planetId, _entityId);
                _pendingText.text = "本机待接收  " + UI.FmtEnergy(pending);
                _pendingText.color = pending > 0 ? Skin.AccentColor : Skin.DimColor;
            }

            // 下方说明带：非发送态每次刷新，发送态只在强制刷新时写
            if (force || mode != HubMode.Send)
            {
                _hintText.text = mode == HubMode.Battery ? "仅蓄电：只当超大蓄电器用 —— 电网有余电就充、缺电就放，不传输也不消耗耗材。"
                              : mode == HubMode.Idle ? "关机：池子不参与电网充放，也不参与星际传输（保持当前电量）。"
                              : mode != HubMode.Send ? "接收：在列表点「连接」选一台发送终端；跨星系链路的翘曲消耗由发送端提供。"
                              : "发送：抽电网的电存池，接收端「连接」后外送；速率由能量池等级决定。";
                // A level at or above the maximum gets the fully upgraded note; otherwise the line
                // names the cost and the next level number.
                _hintText.text += info.level >= C.MaxPoolLevel
                    ? ("\n能量池已满级（" + C.MaxPoolLevel + " 级）。")
                    : ("\n能量池升级在「科技 → 升级」页研究（" + C.PoolTechCostOf(info.level) + " 引力矩阵升到 " + (info.level + 1) + " 级）。");
            }
        }

        private void RefreshCells(PlanetFactory factory, EntityData ed, HubInfo info, HubMode mode)
        {
            bool sending = mode == HubMode.Send;
            bool idle = mode == HubMode.Idle;
            bool recv = mode == HubMode.Receive;
            // 料位格只在发送态显示；接收态显示「本机待接收」，关机 / 仅蓄电时显示塔内存料。
            SetCellsVisible(sending);
            // 标题随模式切换
            if (_slotTitle != null)
            {
                _slotTitle.text = sending ? ("消耗物品卡槽（每格 " + C.SlotStackMax + " 个）")
                       : recv ? "对端耗材（由发送端提供，本端不消耗）" : "塔内存料（本模式不消耗耗材）";
                _slotTitle.color = Skin.DimColor;
            }
            // Active state is changed only when it differs, which avoids redundant SetActive calls
            // on every refresh.
            bool showPending = recv || sending;                                // 发送态显示耗材消耗，接收态显示待接收能量
            if (_pendingText != null && _pendingText.gameObject.activeSelf != showPending)
            {
                _pendingText.gameObject.SetActive(showPending);
            }
            bool showOwn = !sending && !recv;                                  // 关机 / 仅蓄电时只读显示塔内存料
            if (_ownStockText != null && _ownStockText.gameObject.activeSelf != showOwn)
            {
                _ownStockText.gameObject.SetActive(showOwn);
            }
            if (showOwn && _ownStockText != null)
            {
                // Idle and Battery count what is stored in the tower: two plain item counts plus
                // the lens count, shown read-only.
                int matrix = HubManager.CountItem(factory, ed.storageId, Items.InformationMatrix);
                int portal = HubManager.CountItem(factory, ed.storageId, 1210);
                int lens = HubManager.CountLens(factory, ed.storageId);
                _ownStockText.text = "塔内存料  信息矩阵 × " + matrix + "    空间翘曲器 × " + portal + "    引力透镜 × " + lens
                              + (idle ? "\n关机不消耗任何物品；切到「发送能量」才能取放耗材。" : "\n仅蓄电不消耗任何物品；切到「发送能量」才能取放耗材。");
                _ownStockText.color = Skin.DimColor;
            }
            // The per-cell styling below applies only in Send mode.
            if (!sending) return;

            HubManager.LinkUsage(info, out bool usesMatrix, out bool usesLens, out bool linkKnown);
            // While the link is not yet known, every cell stays enabled, so consumables can be
            // loaded before a receiver connects.
            bool awaitingLink = !linkKnown;
            Color grey = new Color(Skin.DimColor.r, Skin.DimColor.g, Skin.DimColor.b, 0.6f);
            Color greyFill = new Color(0.1f, 0.13f, 0.16f, 0.55f);

            for (int i = 0; i < _cells.Count; i++)
            {
                Cell cell = _cells[i];
                if (cell.holder == null) continue;

                int count = cell.isLens ? HubManager.CountLens(factory, ed.storageId) : HubManager.CountItem(factory, ed.storageId, cell.itemId);
                string name = cell.isLens ? Items.LensLabel : Items.Name(cell.itemId);
                // 名称 / 图标只在值变化时才写，避免每帧触发重布局
                if (cell.name.text != name) cell.name.text = name;
                if (cell.icon != null)
                {
                    Sprite iconSprite = Items.Icon(cell.isLens ? Items.PrimaryLens : cell.itemId);
                    if (iconSprite != null && cell.icon.sprite != iconSprite) cell.icon.sprite = iconSprite;
                }
                bool required;
                // A lens cell follows usesLens, the matrix follows usesMatrix, and any other item
                // (here 1210) also follows usesLens, so it is enabled together with the lens.
                // CellActive repeats this rule to gate AddCell and must stay in step with it.
                if (cell.isLens) required = usesLens;
                else if (cell.itemId == Items.InformationMatrix) required = usesMatrix;
                else required = usesLens;
                bool active = required || awaitingLink;

                // The tag shows the cell's base tag when required, "待连接" while the link is
                // unknown, and "未启用" otherwise.
                cell.tag.text = required ? cell.tagBase : awaitingLink ? "待连接" : "未启用";
                cell.tag.color = required ? Skin.AccentColor : grey;
                cell.name.color = active ? Skin.TextColor : grey;
                cell.count.text = count + " / " + C.SlotStackMax;
                // Four cases: stocked and active use TextColor, stocked but inactive use DimColor,
                // empty and active use WarnColor because it needs filling, and empty and inactive
                // use grey.
                cell.count.color = count > 0 ? (active ? Skin.TextColor : Skin.DimColor) : (active ? Skin.WarnColor : grey);
                // Inactive cells dim the icon to 35% alpha instead of hiding it.
                cell.icon.color = active ? Color.white : new Color(1f, 1f, 1f, 0.35f);
                if (cell.btnAdd != null) cell.btnAdd.interactable = active;          // ★ 「放入」按钮：仅当前链路消耗它时可点
                if (cell.btnAddImg != null) cell.btnAddImg.color = active ? Skin.BtnColor : greyFill;
            }
        }

        /// <summary>枢纽机体升级区：级别 / 能量池容量 / 充放速率。</summary>
        private void RefreshUpgrade(PlanetFactory factory, EntityData ed, HubInfo info)
        {
            if (_levelText == null || info == null) return;
            // The level is clamped to 1..MaxPoolLevel for display, so a stored level of 0 shows as
            // 1.
            int lv = Mathf.Clamp(info.level, 1, C.MaxPoolLevel);
            bool full = lv >= C.MaxPoolLevel;
            _levelText.text = lv + " / " + C.MaxPoolLevel + " 级    容量 " + UI.FmtEnergy(info.Capacity)
                            + "    充放 " + UI.FmtPower(C.ExchangePerTickOf(lv) * 60L)
                            + (full ? "    （已满级）" : "    （下一级 " + C.PoolTechCostOf(lv) + " 引力矩阵）");
            _levelText.color = full ? Skin.OkColor : Skin.TextColor;
        }

        private static string Pct(long have, int need)
        {
            if (need <= 0) return "";
            // Rounds up: have 1 and need 3 gives (100 + 2) / 3 = 34, so "34%". Values above 100
            // are capped at "100%", and need of 0 or less returns an empty string. The product is
            // formed in long.
            int p = (int)((have * 100 + need - 1) / need);
            return p <= 100 ? p + "%" : "100%";
        }

        private void SetCellsVisible(bool on)
        {
            for (int i = 0; i < _cells.Count; i++)
            {
                Cell c = _cells[i];
                if (c == null || c.holder == null) continue;
                // Null cells or holders are skipped, and SetActive is called only when the state
                // actually changes.
                if (c.holder.activeSelf != on) c.holder.SetActive(on);
            }
        }

        /// <summary>本料位放入按钮是否可点：发送态下当前链路消耗它，或链路尚未确定时可点，否则锁死。</summary>
        private static bool CellActive(HubInfo info, Cell c, HubMode mode)
        {
            // Outside Send mode no cell accepts items, which is how AddCell picks its refusal
            // message.
            if (mode != HubMode.Send) return false;
            HubManager.LinkUsage(info, out bool usesMatrix, out bool usesLens, out bool linkKnown);
            bool required;
            if (c.isLens) required = usesLens;
            else if (c.itemId == Items.InformationMatrix) required = usesMatrix;
            else required = usesLens;
            return required || !linkKnown;
        }

        private void RefreshLinkText(HubInfo info, HubMode mode)
        {
            switch (mode)
            {
                case HubMode.Send:
                    // Send mode reports the receiver count. Both Send branches append the storage
                    // note from BatteryNote.
                    if (info.linked)
                    {
                        _linkText.text = "已对接  " + info.receiverCount + " 台接收端，按需自动分配" + BatteryNote(info);
                        _linkText.color = Skin.OkColor;
                    }
                    else
                    {
                        _linkText.text = "等待接收端连接（对方在其列表点「连接」）" + BatteryNote(info);
                        _linkText.color = Skin.WarnColor;
                    }
                    break;
                case HubMode.Receive:
                    // Linked Receive distinguishes an unloaded peer planet from a live link and
                    // marks links restored from a save. Unlinked but with a chosen peer, peerValid
                    // separates "this tower has no grid" from "peer not sending".
                    if (info.linked)
                    {
                        _linkText.text = (info.peerUnloaded ? "已对接终端 #" + info.peerEntityId + "（对端星球未加载）" : "已对接终端 #" + info.peerEntityId + (info.restored ? "（存档恢复）" : "") + "，正在接收") + BatteryNote(info);
                        _linkText.color = Skin.OkColor;
                    }
                    else if (info.peerEntityId > 0 && info.peerPlanetId >= 0)
                    {
                        _linkText.text = info.peerValid ? "已选终端 #" + info.peerEntityId + "，本机未接电网，待生效"
                                                        : "已选终端 #" + info.peerEntityId + "，对方未在发送状态";
                        _linkText.color = Skin.WarnColor;
                    }
                    else
                    {
                        _linkText.text = "未连接（在下方列表点「连接」）" + BatteryNote(info);
                        _linkText.color = Skin.WarnColor;
                    }
                    break;
                case HubMode.Battery:
                    // Battery mode only reports the pool's direction and is coloured OkColor
                    // whenever storageDir is non-zero.
                    _linkText.text = "仅蓄电，不参与对接" + (info.storageDir > 0 ? "    ｜池子正在充电" : info.storageDir < 0 ? "    ｜池子正在放电" : "");
                    _linkText.color = info.storageDir != 0 ? Skin.OkColor : Skin.DimColor;
                    break;
                default:
                    _linkText.text = "关机，不参与对接";
                    _linkText.color = Skin.DimColor;
                    break;
            }
        }

        // ------------------------------------------------------------ 接收端 · 只读的「发送端存料」同步

        private void RefreshPeerStock(HubInfo info, HubMode mode)
        {
            // Both peer texts are visible only in Receive mode with hub data present.
            bool receiving = mode == HubMode.Receive && info != null;
            if (_peerStockText != null && _peerStockText.gameObject.activeSelf != receiving)
                _peerStockText.gameObject.SetActive(receiving);
            if (_peerHintText != null && _peerHintText.gameObject.activeSelf != receiving)
                _peerHintText.gameObject.SetActive(receiving);
            if (!receiving) return;

            // No peer chosen yet: the prompt to connect and the no-consumption note are shown.
            if (info.peerPlanetId < 0 || info.peerEntityId <= 0)
            {
                _peerStockText.text = "尚未连接发送端 —— 在本窗口列表里点「连接」即可";
                _peerStockText.color = Skin.DimColor;
                _peerHintText.text = "接收端不消耗任何耗材（信息矩阵 / 空间翘曲器 / 引力透镜都由发送端提供）";
                _peerHintText.color = Skin.DimColor;
                return;
            }
            // A link that uses lenses is treated as cross-star, which selects the warper and lens
            // counts instead of the matrix count.
            HubManager.LinkUsage(info, out bool usesMatrix, out bool usesLens);
            bool cross = usesLens;
            // The synced counts are used only when the stamp is positive and at most 6 s old. For
            // a stamp of 100, the data is fresh at 105.5 and stale at 106.1.
            if (!(info.peerStockStamp > 0f && Time.time - info.peerStockStamp <= 6f))  // 5 秒一次上报，6 秒宽限
            {
                _peerStockText.text = "发送端卡槽  未同步（发送端所在星球未加载，或对方没在发送状态）";
                _peerStockText.color = Skin.DimColor;
                _peerHintText.text = "接收端不消耗任何耗材（信息矩阵 / 空间翘曲器 / 引力透镜都由发送端提供）";
                _peerHintText.color = Skin.DimColor;
                return;
            }
            if (cross)
            {
                int portals = info.peerStockWarper, lens = info.peerStockLens;
                // A cross-star link needs both counts above zero to show OkColor.
                bool ok = portals > 0 && lens > 0;
                _peerStockText.text = "发送端卡槽  空间翘曲器 × " + portals + "    引力透镜 × " + lens + "（跨星系链路）";
                _peerStockText.color = ok ? Skin.OkColor : Skin.WarnColor;
                _peerHintText.text = ok ? "接收端不消耗任何耗材（这些料由发送端出）"
                                          : "⚠ 请让发送端放入「空间翘曲器 + 引力透镜」，才可以使用能量传输系统";
            }
            else
            {
                int matrix = info.peerStockMatrix;
                _peerStockText.text = "发送端卡槽  信息矩阵 × " + matrix + "（同星系链路）";
                _peerStockText.color = matrix > 0 ? Skin.OkColor : Skin.WarnColor;
                _peerHintText.text = matrix > 0 ? "接收端不消耗任何耗材（这个矩阵由发送端出）"
                                                : "⚠ 请让发送端放入「信息矩阵」，才可以使用能量传输系统";
            }
            // The hint colour is derived from the leading ⚠, so it follows whichever text the
            // branch above chose.
            _peerHintText.color = _peerHintText.text.StartsWith("⚠") ? Skin.WarnColor : Skin.DimColor;
        }

        private string BatteryNote(HubInfo info)
        {
            // Charging shows the cached spare power ×60, or "-" when it is not valid. Discharging
            // adds the gap only when spare power is negative, and zero storageDir returns an empty
            // string.
            if (info.storageDir > 0) return "    ｜蓄电器：吸收余电 " + (_gridIdleValid ? UI.FmtPower(_gridIdle * 60L) : "-");
            if (info.storageDir < 0) return "    ｜蓄电器：放电中" + (_gridIdleValid && _gridIdle < 0 ? "（缺口 " + UI.FmtPower(-_gridIdle * 60L) + "）" : "");
            return "";
        }

        // ------------------------------------------------------------ 终端列表

        private void RefreshPeers(HubInfo info, HubMode mode)
        {
            // The page is clamped after every refill. For example, 6 peers on page 1 dropping to 5
            // gives pages = 1, so _page becomes 0.
            HubManager.FillPeers(info, _peers);
            int pages = Mathf.Max(1, (_peers.Count + PerPage - 1) / PerPage);
            if (_page >= pages) _page = pages - 1;
            if (_page < 0) _page = 0;

            // 多于一页时才显示翻页
            bool mult = _peers.Count > PerPage;
            // The page buttons and label are shown only when the peers do not fit on one page.
            _btnPrev.gameObject.SetActive(mult);
            _btnNext.gameObject.SetActive(mult);
            _pageText.gameObject.SetActive(mult);
            _pageText.text = mult ? (_page + 1) + "/" + pages : "";

            switch (mode)
            {
                case HubMode.Send:
                    _listTitle.text = _peers.Count > 0 ? "已连接的接收端（共 " + _peers.Count + " 台）" : "已连接的接收端（还没有客户端连进来）";
                    break;
                case HubMode.Receive:
                    _listTitle.text = _peers.Count > 0 ? "可用发送终端（点「连接」建立链路）" : "可用发送终端（银河内暂无处于「发送」状态的枢纽）";
                    break;
                case HubMode.Battery:
                    _listTitle.text = "对接终端（仅蓄电模式不参与对接）";
                    break;
                default:
                    _listTitle.text = "对接终端（先选择工作模式）";
                    break;
            }

            // 发送端的说明列更宽（要显示需求 / 分配）
            float noteW = mode == HubMode.Send ? 262f : 158f;
            for (int i = 0; i < _rows.Count; i++)
            {
                Row row = _rows[i];
                RectTransform notePt = row.note.rectTransform;
                if (!Mathf.Approximately(notePt.sizeDelta.x, noteW))
                {
                    notePt.sizeDelta = new Vector2(noteW, notePt.sizeDelta.y);
                }
                // Rows past the end of the list on this page are hidden.
                int index = _page * PerPage + i;
                if (index >= _peers.Count)
                {
                    row.holder.SetActive(false);
                    continue;
                }
                PeerRow pr = _peers[index];
                row.holder.SetActive(true);

                string where = pr.samePlanet ? "本星球" : pr.planetName;
                row.name.text = where + "  ·  终端 #" + pr.entityId;
                row.name.color = pr.connected ? Skin.OkColor : Skin.TextColor;

                // Same-planet entries show online state and, when peerPool is 0 or more, the pool
                // energy. Offline entries use WarnColor.
                if (pr.samePlanet)
                {
                    // 同星球的终端只作提示
                    string field = pr.online ? "在线" : "未通电";
                    string samplePool = pr.peerPool >= 0 ? "  池 " + UI.FmtEnergy(pr.peerPool) : "";
                    row.note.text = "同星球·同一电网  " + field + samplePool;
                    row.note.color = pr.online ? Skin.DimColor : Skin.WarnColor;
                }
                else if (mode == HubMode.Send)
                {
                    // Send rows show demand (or "unknown" when not valid) and the granted amount.
                    // The granted amount drives the row's colour.
                    string need = pr.demandValid ? "需 " + UI.FmtEnergy(pr.demand) : "需求未知";
                    row.note.text = (pr.crossStar ? "跨星系" : "同星系") + " · " + need + " · 得 " + UI.FmtEnergy(pr.granted);
                    row.note.color = pr.granted > 0 ? Skin.OkColor : Skin.WarnColor;
                }
                else
                {
                    // Receive rows show the cumulative total, with cross-star entries in
                    // WarnColor.
                    row.note.text = (pr.crossStar ? "跨星系" : "同星系") + "  累计 " + UI.FmtEnergy(pr.peerTotal);
                    row.note.color = pr.crossStar ? Skin.WarnColor : Skin.DimColor;
                }

                if (row.bg != null)
                {
                    row.bg.color = pr.connected ? CRowOn : CRow;
                }
                // The caption and colour are updated only for selectable rows; for the others the
                // whole button is hidden on the next line.
                if (pr.selectable)
                {
                    row.btnLabel.text = pr.connected ? "断开" : "连接";
                    row.btnLabel.color = Skin.TextColor;
                    row.btnImg.color = pr.connected ? Skin.BtnOnColor : Skin.BtnColor;
                }
                row.btn.gameObject.SetActive(pr.selectable);
            }
        }

        // ------------------------------------------------------------ 样式

        private static void SetModeVisual(bool on, Image line, Text label, Color accent)
        {
            if (line != null)
            {
                // Off underlines keep the accent colour at zero alpha, so they are invisible. For
                // labels, multiplying the Color by 0.85 scales all four channels, alpha included.
                line.color = on ? accent : new Color(accent.r, accent.g, accent.b, 0f);
            }
            if (label != null)
            {
                label.color = on ? Color.white : Skin.TextColor * 0.85f;
            }
        }

        /// <summary>选中：按钮贴图染成浅彩底（仅改 Image 的 color，原版切角框形状不动）。</summary>
        private static void SetModeBg(Button btn, bool on, Color accent)
        {
            if (btn == null)
            {
                return;
            }
            // Only the Image colour changes. For accent (1, 0.5, 0), a selected button becomes
            // (0.42, 0.21, 0) at full alpha.
            Image img = btn.GetComponent<Image>();
            if (img == null)
            {
                return;
            }
            // 注：不直接替换 Button.colors 整套 —— 会把默认 highlight/select/pressed 颜色（含原版悬停态）全丢掉。
            // 选中态染浅色模式色（0.42 倍，文字仍清楚）；非选中态用 Skin.BtnOffColor。
            img.color = on
                ? new Color(accent.r * 0.42f, accent.g * 0.42f, accent.b * 0.42f, 1f)
                : Skin.BtnOffColor;
        }

        // ------------------------------------------------------------ 行 / 料位数据

        private class Row
        {
            /// <summary>
            /// One row's widgets. The holder toggles the whole row, and the cached label and image
            /// avoid lookups in RefreshPeers.
            /// </summary>
            public GameObject holder;
            public Image bg;
            public Text name;
            public Text note;
            public Button btn;
            public Text btnLabel;
            public Image btnImg;
        }

        private class Cell
        {
            /// <summary>
            /// The item id the cell counts and adds. For the lens cell it also selects the icon,
            /// but counts go through the lens calls.
            /// </summary>
            public int itemId;
            public bool isLens;
            public Image icon;
            public Text name;
            public Text tag;
            public Text count;
            public string tagBase;
            public Button btnAdd;
            public Image btnAddImg;
            public Button btnTake;
            public GameObject holder;
            public bool always;
            /// <summary>
            /// For plain items this is the minimum requested per add, raised to the bag count when
            /// that is larger. For the lens cell it is the exact amount requested.
            /// </summary>
            public int addCount = 20;
        }
    }
}
