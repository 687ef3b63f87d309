using System;
using UnityEngine;
using UnityEngine.UI;

namespace EnergyHub
{
    /// <summary>外观：从原版「能量枢纽」窗口抓取贴图与配色，抓不到就用内置配色。</summary>
    internal static class Skin
    {
        public static Color PanelColor = new Color(0.055f, 0.082f, 0.11f, 0.96f);
        public static Image.Type PanelType = Image.Type.Sliced;
        public static Sprite CloseSprite;
        public static Color CloseTint = Color.white;
        public static GameObject CloseTemplate;
        public static Sprite CloseIconSprite;
        public static int TitleSize = 20;
        public static Font TitleFont;
        public static Color TitleColor = new Color(0.86f, 0.92f, 0.97f);
        public static Color TextColor = new Color(0.86f, 0.92f, 0.97f);
        public static Color DimColor = new Color(0.56f, 0.66f, 0.74f);
        public static Color AccentColor = new Color(0.34f, 0.86f, 1.00f);

        public static Color OkColor = new Color(0.45f, 0.95f, 0.62f);
        public static Color WarnColor = new Color(1f, 0.67f, 0.30f);

        // UI 皮肤从原版面板上「抓」出来的贴图；抓不到就用下面这些硬编码色兜底
        public static Sprite PanelSprite;
        public static Sprite ButtonSprite;
        public static Sprite BarSprite;
        public static Sprite SlotSprite;
        public static string Summary { get; private set; }

        public static Color BtnColor = new Color(0.13f, 0.20f, 0.26f, 1f);
        // 模式按钮：选中/未选中分色展示
        public static Color BtnOnColor = new Color(0.16f, 0.44f, 0.58f, 1f);
        public static Color BtnOffColor = new Color(0.45f, 0.45f, 0.45f, 0.39f);

        private static bool _loaded;

        public static void Load()
        {
            // This runs only once, even when the window was missing, so Load must be called after
            // the game UI exists or the built-in colours stay for the session.
            if (_loaded) return;
            _loaded = true;
            try
            {
                var root = UIRoot.instance;
                var ui = root != null ? root.uiGame : null;
                var win = ui != null ? ui.exchangerWindow : null;
                if (win == null) { Summary = "原版能量枢纽窗口尚未创建，使用内置配色"; Plugin.Log.LogInfo("[UI] " + Summary); return; }

                // 1) 主面板底：窗口子树里面积在范围内最大的带贴图 Image
                var bestImg = (Image)null; float bestArea = 0f;
                foreach (var img in win.GetComponentsInChildren<Image>(true))
                {
                    if (img == null || img.sprite == null) continue;
                    var r = img.rectTransform.rect;
                    float a = Mathf.Abs(r.width * r.height);
                    // The area window (30000 to 630000 px², about 173² to 794²) excludes small
                    // icons and full-screen overlays, and the largest remaining image is taken as
                    // the panel background.
                    if (a < 30000f || a > 630000f) continue;
                    if (a > bestArea) { bestArea = a; bestImg = img; }
                }
                if (bestImg != null)
                {
                    PanelSprite = bestImg.sprite;
                    var c = bestImg.color;
                    // Alpha is raised to at least 0.92 so the copied panel colour stays nearly
                    // opaque.
                    PanelColor = new Color(c.r, c.g, c.b, Mathf.Max(c.a, 0.92f));
                    // Simple images are switched to Sliced so the borrowed sprite can stretch to
                    // this panel's size without distorting.
                    PanelType = bestImg.type == Image.Type.Simple ? Image.Type.Sliced : bestImg.type;
                }
                // 3) 标题文字（字体 / 字号 / 颜色）
                if (win.titleText != null)
                {
                    if (win.titleText.font != null) TitleFont = win.titleText.font;
                    if (win.titleText.fontSize > 0) TitleSize = win.titleText.fontSize;
                    TitleColor = win.titleText.color;
                }
                // 4) 按钮贴图：能量枢纽窗口里现成的三种原版按钮底
                Sprite pick = SpriteOf(win.exchangerMode1UIButton);
                if (pick == null) pick = SpriteOf(win.emptyUIButton);
                if (pick == null) pick = SpriteOf(win.fullUIButton);
                if (pick != null) ButtonSprite = pick;
                // 5) 关闭按钮：窗口里名字含 close / shut 的按钮
                try
                {
                    foreach (var b in win.GetComponentsInChildren<UIButton>(true))
                    {
                        string nm = b.gameObject.name.ToLowerInvariant();
                        if (nm.Contains("close") || nm.Contains("shut"))
                        {
                            var img = b.GetComponent<Image>();
                            if (img == null) img = b.GetComponentInChildren<Image>(true);
                            // A button with no sprite image is skipped, and the search moves on to
                            // the next matching name.
                            if (img == null || img.sprite == null) continue;
                            CloseSprite = img.sprite;
                            CloseTint = img.color;
                            // The first sprite image other than the background is taken as the
                            // close glyph.
                            foreach (var ic in b.GetComponentsInChildren<Image>(true))
                                if (ic != img && ic.sprite != null) { CloseIconSprite = ic.sprite; break; }
                            // The clone is inactive and DontDestroyOnLoad so it lasts as a
                            // template and never shows up on its own.
                            CloseTemplate = UnityEngine.Object.Instantiate(b.gameObject);
                            CloseTemplate.SetActive(false);
                            UnityEngine.Object.DontDestroyOnLoad(CloseTemplate);
                            break;
                        }
                    }
                }
                catch { /* 取不到就不换皮 */ }
                // 6) 进度条轨道
                if (win.progressImages != null && win.progressImages.Length > 0 && win.progressImages[0] != null)
                    BarSprite = win.progressImages[0].sprite;
                // 7) 槽位底：emptyIcon
                if (win.emptyIcon != null && win.emptyIcon.sprite != null) SlotSprite = win.emptyIcon.sprite;

                // 模式按钮选中/未选中色
                var c1 = win.mode1TapColor; if (c1.a < 0.01f) c1.a = 1f;
                var c2 = win.mode2TapColor; if (c2.a < 0.01f) c2.a = 1f;
                BtnOnColor = c1; BtnOffColor = c2;
                // 状态字标签色
                if (win.powerNormalColor.a > 0.01f) OkColor = win.powerNormalColor;
                if (win.powerLowColor.a > 0.01f) WarnColor = win.powerLowColor;

                Summary = "已套用原版能量枢纽样式: 背景=" + (PanelSprite != null ? PanelSprite.name : "无")
                    + " 按钮=" + (ButtonSprite != null ? ButtonSprite.name : "无")
                    + " 关闭=" + (CloseSprite != null ? CloseSprite.name : "无")
                    + " 模板=" + (CloseTemplate != null ? CloseTemplate.name : "无") + "×" + (CloseIconSprite != null ? "有" : "无")
                    + " 染色=" + CloseTint.ToString() + " 标题字号=" + TitleSize
                    + " 选中色=" + c1.ToString() + "/" + c2.ToString();
                Plugin.Log.LogInfo("[UI] " + Summary);
            }
            catch (Exception e)
            {
                Summary = "抓取原版样式失败: " + e.Message;
                Plugin.Log.LogWarning("[UI] " + Summary);
            }
        }

        private static Sprite SpriteOf(UIButton btn)
        {
            if (btn == null) return null;
            var img = btn.GetComponent<Image>();
            if (img == null) img = btn.GetComponentInChildren<Image>(true);
            return img != null ? img.sprite : null;
        }
    }
}
