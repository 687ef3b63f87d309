/*
 * Holds the shared UI styling values (sprites, colors, font, sizes) that the rest of the UI reads,
 * starting from built-in defaults and, when Load succeeds, overwriting them with values read from
 * the game's own exchanger window reached through UIRoot.instance.uiGame.exchangerWindow. Load
 * scans that window's Image components to pick a panel background by area, darkness and name, then
 * copies the title bar, padding, title font, button, close, progress and slot sprites and several
 * tap and power colors. DeriveTints runs last and recomputes the secondary tints from the final
 * PanelColor and AccentColor. Load can be called repeatedly: it returns at once after a panel
 * sprite is held and stops after 25 counted attempts, with Summary recording the outcome for the
 * log.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace EnergyHub
{
    /// <summary>
    /// 原版科幻 UI 素材，取自原版能量枢纽窗口。
    /// </summary>
    internal static class Skin
    {
        /// <summary>
        /// Stays null until Load picks a background; Ready is defined by this field alone.
        /// </summary>
        public static Sprite PanelSprite;
        /// <summary>
        /// Built-in default; Load replaces it with the chosen background's color, with alpha forced
        /// into the 0.45 to 1 range.
        /// </summary>
        public static Color PanelColor = new Color(0.055f, 0.082f, 0.110f, 0.96f);
        public static Image.Type PanelType = Image.Type.Sliced;
        /// <summary>
        /// Copied from the source Image's pixelsPerUnitMultiplier only when above 0.01, otherwise
        /// 1.
        /// </summary>
        public static float PanelPPU = 1f;

        public static Sprite TitleBarSprite;
        public static Color TitleBarColor = new Color(0, 0, 0, 0);
        /// <summary>
        /// Stays 0 unless the title text's parent is a RectTransform.
        /// </summary>
        public static float TitleBarHeight;
        /// <summary>内容相对面板外沿的边距 left,top,right,bottom。</summary>
        public static Vector4 PanelPadding;
        /// <summary>
        /// These four tints are defaults only; DeriveTints overwrites them from PanelColor after a
        /// successful Load.
        /// </summary>
        public static Color PanelBar = new Color(0.105f, 0.156f, 0.209f, 1f);
        public static Color LineColor = new Color(0.196f, 0.275f, 0.353f, 0.90f);
        public static Color RowColor = new Color(0.085f, 0.125f, 0.169f, 0.55f);
        public static Color RowOnColor = new Color(0.145f, 0.305f, 0.38f, 0.85f);

        /// <summary>
        /// Null unless one of the mode 1, empty or full buttons carries an Image with a sprite.
        /// </summary>
        public static Sprite ButtonSprite;
        /// <summary>原版关闭 ×：贴图 + 染色。</summary>
        public static Sprite CloseSprite;
        public static Color CloseTint = Color.white;
        public static GameObject CloseTemplate;   // 原版 × 按钮实例，克隆它确保交互 / 切图 / 音效
        public static Sprite CloseIconSprite;     // 原版 × 按钮里真正的 ×
        public static Sprite BarSprite;
        public static Sprite SlotSprite;

        /// <summary>
        /// Replaced only by a positive font size from the source title text.
        /// </summary>
        public static int TitleSize = 20;
        public static Color TitleColor = new Color(0.86f, 0.92f, 0.97f);
        public static Font TitleFont;
        /// <summary>
        /// Never changed by Load, but DimColor is derived from it.
        /// </summary>
        public static Color TextColor = new Color(0.86f, 0.92f, 0.97f);
        public static Color DimColor = new Color(0.56f, 0.66f, 0.74f);
        public static Color AccentColor = new Color(0.34f, 0.86f, 1f);
        public static Color OkColor = new Color(0.45f, 0.95f, 0.62f);
        public static Color WarnColor = new Color(1f, 0.67f, 0.3f);
        /// <summary>
        /// BtnColor is rederived from the panel color, while BtnOnColor and BtnOffColor come from
        /// the mode 1 and mode 2 tap colors.
        /// </summary>
        public static Color BtnColor = new Color(0.13f, 0.20f, 0.26f, 1f);
        public static Color BtnOnColor = new Color(0.16f, 0.44f, 0.58f, 1f);
        public static Color BtnOffColor = new Color(0.45f, 0.45f, 0.45f, 0.39f);
        /// <summary>
        /// Defaults kept when Load cannot read the source; a transparent source color falls back
        /// along the chain mode 1, mode 2, mode 3.
        /// </summary>
        public static Color Mode1Color = new Color(0.34f, 0.86f, 1f);
        public static Color Mode2Color = new Color(0.72f, 0.55f, 1f);
        public static Color Mode3Color = new Color(1f, 0.65f, 0.28f);
        public static Color ModeOffColor = new Color(0.45f, 0.45f, 0.45f, 0.39f);

        /// <summary>
        /// Counts every call that got past the Ready check, including calls made before the window
        /// existed and calls that threw.
        /// </summary>
        private static int _tries;

        public static bool Ready => PanelSprite != null;
        public static string Summary { get; private set; }

        /// <summary>
        /// Reads the source window in independent stages; the title bar, padding and close button
        /// stages swallow their own exceptions, while a failure elsewhere falls to the outer catch.
        /// </summary>
        public static void Load()
        {
            // 已经抓到面板底图就不再重抓；原版窗口可能尚未创建，所以最多再试 25 次。
            if (Ready)
            {
                return;
            }
            if (_tries > 24)
            {
                return;
            }
            _tries++;
            try
            {
                // Any missing link in the chain leaves exch null and ends this attempt.
                var root = UIRoot.instance;
                var game = root != null ? root.uiGame : null;
                var exch = game != null ? game.exchangerWindow : null;
                if (exch == null)
                {
                    // Returning here leaves Ready false, so the next call tries again until the
                    // attempt limit is reached.
                    Summary = "原版能量枢纽窗口尚未创建，先用内置配色（下次开窗再抓）";
                    Plugin.Log.LogInfo("[UI] " + Summary);
                    return;
                }

                // 面板底图：在足够大的 Image 里挑“暗而不太透明”或名字像背景 / 面板 / 框的那张，
                // 名字匹配的加权；都没有就退回最大的大框，再退回任意最大的一张，避免面板变透明。
                Image best = null;
                float bestArea = 0f;
                Image panelBg = null;
                float panelBgScore = 0f;  // 综合“名字 / 暗度 × 面积”
                Image any = null;
                float anyArea = 0f;
                // Inactive children are included, so hidden parts of the window are scanned too.
                Image[] all = exch.GetComponentsInChildren<Image>(true);
                var list = new System.Text.StringBuilder();
                int listed = 0;
                for (int i = 0; i < all.Length; i++)
                {
                    Image im = all[i];
                    if (im == null || im.sprite == null)
                    {
                        continue;
                    }
                    Rect rect = im.rectTransform.rect;
                    float area = Mathf.Abs(rect.width * rect.height);
                    // Bounds example: an 800x600 image (480000) is kept, 800x800 (640000) and
                    // 60x60 (3600) are dropped.
                    if (area > 630000f || area < 4000f)  // 全屏遮罩 / 图标都跳过
                    {
                        continue;
                    }
                    // Only the first 24 images inside the area bounds are written to the
                    // diagnostic list; scanning continues past that.
                    if (listed < 24)
                    {
                        list.Append("\n    ").Append(im.gameObject.name)
                            .Append("  ").Append(rect.width.ToString("0")).Append("x").Append(rect.height.ToString("0"))
                            .Append("  color=").Append(im.color)
                            .Append("  sprite=").Append(im.sprite.name)
                            .Append("  type=").Append(im.type);
                        listed++;
                    }
                    // any is the largest image within the bounds, with no size, color or name
                    // test, and is the last fallback.
                    if (area > anyArea)
                    {
                        anyArea = area;
                        any = im;
                    }
                    // The test is strict: 150x200 (30000) passes, 150x199 is skipped.
                    if (area < 30000f)  // 面积太小的都是图标 / 小件
                    {
                        continue;
                    }
                    // best is the largest large image regardless of darkness or name.
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = im;
                    }
                    var name = im.gameObject.name.ToLowerInvariant();
                    bool nameMatch = name.Contains("bg") || name.Contains("back")
                        || name.Contains("panel") || name.Contains("window") || name.Contains("frame");
                    // 只认“暗而不太透明”或名字匹配的大框
                    Color col = im.color;
                    // Rec. 601 luma weights; dark means this luma is at most 0.62 with alpha at
                    // least 0.3.
                    float lum = 0.299f * col.r + 0.587f * col.g + 0.114f * col.b;
                    bool dark = lum <= 0.62f && col.a >= 0.3f;
                    if (!(dark || nameMatch))
                    {
                        continue;
                    }
                    // Example: a dark, name-matching 400x300 image scores 120000*4 = 480000 and
                    // beats a dark unnamed 600x400 at 240000; a bright name-matching 400x300
                    // scores 120000*4*0.35 = 168000.
                    float score = area * (nameMatch ? 4f : 1f) * (dark ? 1f : 0.35f);
                    if (score > panelBgScore)
                    {
                        panelBgScore = score;
                        panelBg = im;
                    }
                }
                // Fallback order is best, then any; if both are null the panel keeps its defaults
                // and Ready stays false.
                if (panelBg == null)
                {
                    panelBg = best != null ? best : any;
                }
                if (panelBg != null)
                {
                    PanelSprite = panelBg.sprite;
                    Color c = panelBg.color;
                    // Alpha example: 0 is treated as 0.90, 0.3 is raised to 0.45, 0.8 is kept.
                    PanelColor = new Color(c.r, c.g, c.b, Mathf.Clamp(c.a <= 0.02f ? 0.90f : c.a, 0.45f, 1f));
                    // A Simple source is rendered as Sliced here; any other image type is copied
                    // unchanged.
                    PanelType = panelBg.type == Image.Type.Simple ? Image.Type.Sliced : panelBg.type;
                    PanelPPU = panelBg.pixelsPerUnitMultiplier > 0.01f ? panelBg.pixelsPerUnitMultiplier : 1f;
                }

                // 抓标题栏：原版标题字的父物体
                try
                {
                    // The title bar is taken as the title text's direct parent; its sprite and
                    // color are copied only when it has an Image with a sprite.
                    if (exch.titleText != null)
                    {
                        var titleBox = exch.titleText.transform.parent;  // 原版 titleText 的直接父物
                        if (titleBox != null)
                        {
                            var tbRt = titleBox as RectTransform;
                            TitleBarHeight = tbRt != null ? Mathf.Abs(tbRt.rect.height) : 0f;
                            var bar = titleBox.GetComponent<Image>();
                            if (bar != null && bar.sprite != null)
                            {
                                TitleBarSprite = bar.sprite;
                                TitleBarColor = bar.color;
                            }
                            else if (TitleBarHeight <= 0f)
                            {
                                TitleBarHeight = 0f;
                            }
                        }
                    }
                }
                catch
                {
                }

                // 抓面板底图相对窗口外沿的边距
                try
                {
                    // Example: outer 800x600, inner 760x540, offsetMin (20,10) gives right
                    // 800-760-20 = 20 and top 600-540-10 = 50, stored as (20,50,20,10); negative
                    // results are clamped to 0.
                    if (panelBg != null && exch.rectTransform != null)
                    {
                        Rect outer = exch.rectTransform.rect;
                        Rect inner = panelBg.rectTransform.rect;
                        float offL = panelBg.rectTransform.offsetMin.x;
                        float offB = panelBg.rectTransform.offsetMin.y;
                        float padR = outer.width - inner.width - offL;
                        float padT = outer.height - inner.height - offB;
                        PanelPadding = new Vector4(
                            Mathf.Max(0f, offL), Mathf.Max(0f, padT),
                            Mathf.Max(0f, padR), Mathf.Max(0f, offB));
                    }
                }
                catch
                {
                }
                // 原版标题字：字体 + 字号 + 颜色
                if (exch.titleText != null)
                {
                    // Font and size are replaced only with usable values, but the title color is
                    // always copied.
                    if (exch.titleText.font != null)
                    {
                        TitleFont = exch.titleText.font;
                    }
                    if (exch.titleText.fontSize > 0)
                    {
                        TitleSize = exch.titleText.fontSize;
                    }
                    TitleColor = exch.titleText.color;
                }

                // First non-null sprite wins in the order mode 1, empty, full; otherwise
                // ButtonSprite keeps its value.
                Sprite btnSpr = SpriteOf(exch.exchangerMode1UIButton);
                if (btnSpr == null)
                {
                    btnSpr = SpriteOf(exch.emptyUIButton);
                }
                if (btnSpr == null)
                {
                    btnSpr = SpriteOf(exch.fullUIButton);
                }
                if (btnSpr != null)
                {
                    ButtonSprite = btnSpr;
                }

                // 抓原版关闭按钮：名字带 close / shut 的按钮
                try
                {
                    // The first button whose name contains close or shut and has a sprite-bearing
                    // Image is used, then the loop stops.
                    var uiBtns = exch.GetComponentsInChildren<UIButton>(true);
                    for (int i = 0; i < uiBtns.Length; i++)
                    {
                        var btn = uiBtns[i];
                        var btnName = btn.gameObject.name.ToLowerInvariant();
                        if (!(btnName.Contains("close") || btnName.Contains("shut")))
                        {
                            continue;
                        }
                        var img = btn.GetComponent<Image>();
                        if (img == null)
                        {
                            img = btn.GetComponentInChildren<Image>(true);
                        }
                        // A matching button without a sprite is skipped and the search moves on to
                        // the next candidate.
                        if (img == null || img.sprite == null)
                        {
                            continue;
                        }
                        CloseSprite = img.sprite;
                        CloseTint = img.color;
                        // 关闭 X 不一定自己带贴图，X 可能挂在子物体上
                        var icons = btn.GetComponentsInChildren<Image>(true);
                        // The icon is the first other Image with a sprite in child order; if none
                        // is found CloseIconSprite keeps its previous value.
                        for (int j = 0; j < icons.Length; j++)
                        {
                            if (icons[j] != img && icons[j].sprite != null)
                            {
                                CloseIconSprite = icons[j].sprite;
                                break;
                            }
                        }
                        // 克隆原版 × 实例当模板：关闭事件、悬停切图、形变、音效全都原样带上
                        CloseTemplate = UnityEngine.Object.Instantiate(btn.gameObject);
                        CloseTemplate.SetActive(false);
                        UnityEngine.Object.DontDestroyOnLoad(CloseTemplate);
                        break;
                    }
                }
                catch
                {
                }

                // Only the first progress image supplies the bar sprite.
                if (exch.progressImages != null && exch.progressImages.Length > 0 && exch.progressImages[0] != null)
                {
                    BarSprite = exch.progressImages[0].sprite;
                }

                if (exch.emptyIcon != null && exch.emptyIcon.sprite != null)
                {
                    SlotSprite = exch.emptyIcon.sprite;
                }

                // 按钮选中 / 未选中色：透明度太低时补成不透明
                Color on1 = exch.mode1TapColor;
                if (on1.a < 0.01f)
                {
                    on1.a = 1f;
                }
                Color on2 = exch.mode2TapColor;
                if (on2.a < 0.01f)
                {
                    on2.a = 1f;
                }
                BtnOnColor = on1;
                BtnOffColor = on2;
                // A near-transparent power color leaves the default OK and warning colors in
                // place.
                if (exch.powerNormalColor.a > 0.01f)
                {
                    OkColor = exch.powerNormalColor;
                }
                if (exch.powerLowColor.a > 0.01f)
                {
                    WarnColor = exch.powerLowColor;
                }

                // 三个模式色
                Color m1 = Solid(exch.mode1TapColor, new Color(0.34f, 0.86f, 1f));
                Color m2 = Solid(exch.mode2TapColor, m1);
                Color m3 = Solid(exch.mode3TapColor, m2);
                Mode1Color = m1;
                Mode2Color = m2;
                Mode3Color = m3;
                // This fallback grey is opaque, unlike the 0.39-alpha field default.
                ModeOffColor = Solid(exch.marqueeOffColor, new Color(0.45f, 0.45f, 0.45f));
                if (exch.powerNormalColor.a > 0.01f)
                {
                    AccentColor = new Color(exch.powerNormalColor.r, exch.powerNormalColor.g, exch.powerNormalColor.b, 1f);
                }

                // Must run after PanelColor and AccentColor are final, since every derived tint
                // reads them.
                DeriveTints();

                Summary = "已套用原版能量枢纽样式: 背景=" + (PanelSprite != null ? PanelSprite.name : "无")
                    + " 底色=" + PanelColor + " 九宫格系数=" + PanelPPU
                    + " 标题栏=" + (TitleBarSprite != null ? TitleBarSprite.name + "/" + TitleBarColor : "无")
                    + " 高=" + TitleBarHeight.ToString("0") + " 边距=" + PanelPadding
                    + " 按钮=" + (ButtonSprite != null ? ButtonSprite.name : "无")
                    + " 关闭=" + (CloseSprite != null ? CloseSprite.name : "无")
                    + " 模板=" + (CloseTemplate != null ? CloseTemplate.name : "无")
                    + "×" + (CloseIconSprite != null ? "有" : "无")
                    + " 染色=" + CloseTint
                    + " 标题字号=" + TitleSize
                    + " 选中色=" + on1 + "/" + on2;
                Plugin.Log.LogInfo("[UI] " + Summary);
                // Logs the up to 24 collected image lines for inspecting the source window's
                // layout.
                Plugin.Log.LogInfo("[UI] 原版窗口 Image 清单（名字 尺寸 颜色 贴图 类型）:" + list);
            }
            catch (System.Exception ex)
            {
                // Values assigned before the exception are kept; if PanelSprite was already set,
                // Ready is true and later calls return without retrying.
                Summary = "抓取原版样式失败: " + ex.Message;
                Plugin.Log.LogWarning("[UI] " + Summary);
            }
        }

        /// <summary>
        /// Each tint blends the panel color toward white or black, or blends text and accent toward
        /// the panel. Example with the default panel (0.055,0.082,0.110): PanelBar at 0.10 toward
        /// white is about (0.150,0.174,0.199) with alpha 1.
        /// </summary>
        private static void DeriveTints()
        {
            Color p = PanelColor;
            PanelBar = Mix(p, Color.white, 0.10f, 1f);
            LineColor = Mix(p, Color.white, 0.26f, 0.9f);
            RowColor = Mix(p, Color.black, 0.25f, 0.55f);
            // 35% of the way from the accent color toward the panel, at alpha 0.8.
            RowOnColor = Mix(AccentColor, p, 0.35f, 0.8f);
            DimColor = Mix(TextColor, p, 0.45f, 1f);
            BtnColor = Mix(p, Color.white, 0.06f, 1f);
        }

        /// <summary>
        /// Linear blend of RGB from a toward b by t clamped to 0..1; the alpha of both inputs is
        /// ignored and replaced by the given alpha.
        /// </summary>
        private static Color Mix(Color a, Color b, float t, float alpha)
        {
            t = Mathf.Clamp01(t);
            return new Color(
                Mathf.Lerp(a.r, b.r, t),
                Mathf.Lerp(a.g, b.g, t),
                Mathf.Lerp(a.b, b.b, t),
                alpha);
        }

        /// <summary>
        /// Uses the same luma weights as the darkness test in Load.
        /// </summary>
        private static float Lum(Color c)
        {
            return 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
        }

        /// <summary>
        /// Returns fallback as given when alpha is under 0.02; otherwise the same RGB with alpha
        /// forced to 1.
        /// </summary>
        private static Color Solid(Color c, Color fallback)
        {
            if (c.a < 0.02f)
            {
                return fallback;
            }
            return new Color(c.r, c.g, c.b, 1f);
        }

        /// <summary>
        /// Prefers the button's own Image and falls back to the first Image among its children,
        /// including inactive ones; returns null when the button is null or no Image is found.
        /// </summary>
        private static Sprite SpriteOf(UIButton btn)
        {
            if (btn == null)
            {
                return null;
            }
            var img = btn.GetComponent<Image>();
            if (img == null)
            {
                img = btn.GetComponentInChildren<Image>(true);
            }
            return img != null ? img.sprite : null;
        }
    }
}
