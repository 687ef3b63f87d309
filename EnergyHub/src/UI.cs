/*
 * Builds uGUI elements from code. Every element is made by Node with a top-left anchor and pivot,
 * so Rect places it by x and y measured down from the parent's top-left corner. Panel, Label, Btn
 * and Icon all stack on Node and Rect and share a cached font and a generated white sprite.
 * FmtEnergy and FmtPower turn raw values into strings with a unit prefix.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace EnergyHub
{
    /// 不存在的字体会让文字直接不显示
    internal static class UI
    {
        private static Font _font;
        public static Font Font
        {
            get
            {
                // The font is cached once found; if every source fails, _font stays null and each
                // later access searches again and logs the warning again.
                if (_font != null) return _font;
                try
                {
                    if (UIRoot.instance != null)
                    {
                        // The first Text under UIRoot, inactive ones included, lends its font; the
                        // OS fonts and the built-in Arial are tried only after that.
                        var t = UIRoot.instance.GetComponentInChildren<Text>(true);
                        if (t != null && t.font != null) _font = t.font;
                    }
                }
                catch { }
                if (_font == null)
                {
                    foreach (var name in new[] { "Microsoft YaHei", "SimHei", "微软雅黑", "Noto Sans CJK SC" })
                    {
                        try
                        {
                            var f = Font.CreateDynamicFontFromOSFont(name, 16);
                            if (f != null) { _font = f; break; }
                        }
                        catch { }
                    }
                }
                if (_font == null) _font = Resources.GetBuiltinResource<Font>("Arial.ttf");
                if (_font == null) Plugin.Log.LogWarning("拿不到任何字体，UI 文字可能不显示");
                return _font;
            }
        }

        private static Sprite _white;
        public static Sprite White
        {
            get
            {
                if (_white != null) return _white;
                // A 4×4 opaque white texture is built once and wrapped in a sprite at 100 pixels
                // per unit, so Image.color alone sets the fill colour.
                var tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                var col = new Color32[16];
                for (int i = 0; i < col.Length; i++) col[i] = new Color32(255, 255, 255, 255);
                tex.SetPixels32(col);
                tex.Apply();
                tex.wrapMode = TextureWrapMode.Clamp;
                _white = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
                return _white;
            }
        }

        // ==================== 布局原语 ====================
        // anchorMin/Max=(0,1) + pivot=(0,1)：左上角起算，anchoredPosition=(x, -y)，sizeDelta=(w,h)
        public static RectTransform Node(Transform parent, string name)
        {
            // Anchor and pivot at (0,1) make anchoredPosition count from the parent's top-left
            // corner.
            var rt = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = Vector2.zero;
            return rt;
        }

        public static void Rect(RectTransform rt, float x, float y, float w, float h)
        {
            // y is negated because Unity's y axis points up; Rect(rt, 10, 20, 100, 30) puts the
            // top-left corner at (10,-20).
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static Image Panel(Transform parent, string name, float x, float y, float w, float h, Color color)
            => Panel(parent, name, x, y, w, h, color, null, Image.Type.Simple);

        public static Image Panel(Transform parent, string name, float x, float y, float w, float h, Color color, Sprite sprite, Image.Type type)
        {
            var rt = Node(parent, name);
            Rect(rt, x, y, w, h);
            var img = rt.gameObject.AddComponent<Image>();
            // Without a sprite the white sprite is used and the type argument is ignored in favour
            // of Simple.
            img.sprite = sprite != null ? sprite : White;
            img.color = color;
            img.type = sprite != null ? type : Image.Type.Simple;
            // Panels take no raycasts, so they never block clicks meant for buttons underneath.
            img.raycastTarget = false;
            return img;
        }

        public static Text Label(Transform parent, string name, string text, float x, float y, float w, float h,
                                 int size, Color color, TextAnchor anchor = TextAnchor.MiddleLeft)
        {
            var rt = Node(parent, name);
            Rect(rt, x, y, w, h);
            var t = rt.gameObject.AddComponent<Text>();
            t.font = Font;
            t.text = text;
            t.fontSize = size;
            t.color = color;
            t.alignment = anchor;
            t.raycastTarget = false;
            // Both overflow modes let text run past its rect instead of wrapping or being clipped.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        public static Button Btn(Transform parent, string name, string text, float x, float y, float w, float h,
                                 Color bg, Color fg, System.Action onClick, int size = 15)
            => Btn(parent, name, text, x, y, w, h, bg, fg, onClick, size, null);

        /// 传了 sprite 就用 Sliced（9宫格）
        public static Button Btn(Transform parent, string name, string text, float x, float y, float w, float h,
                                 Color bg, Color fg, System.Action onClick, int size, Sprite sprite)
        {
            var rt = Node(parent, name);
            Rect(rt, x, y, w, h);
            // With a sprite the image is drawn Sliced, so the sprite's borders stay unscaled as
            // the button size changes.
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite != null ? sprite : White;
            img.type = sprite != null ? Image.Type.Sliced : Image.Type.Simple;
            img.color = bg;
            img.raycastTarget = true;

            var btn = rt.gameObject.AddComponent<UnityEngine.UI.Button>();
            btn.targetGraphic = img;
            // These tints multiply the bg colour: normal white keeps bg as given, 1.15 brightens
            // on hover and 0.85 darkens on press.
            var cb = btn.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            cb.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            cb.fadeDuration = 0.06f;
            btn.colors = cb;

            // The lambda adapts the plain Action to UnityEvent; a null onClick leaves the button
            // without a listener.
            if (onClick != null) btn.onClick.AddListener(() => onClick());

            // The label is then stretched to fill the whole button through 0–1 anchors and zero
            // offsets, replacing the top-left placement Rect gave it.
            var label = Label(rt, "label", text, 0, 0, w, h, size, fg, TextAnchor.MiddleCenter);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            label.rectTransform.offsetMin = Vector2.zero;
            label.rectTransform.offsetMax = Vector2.zero;
            return btn;
        }

        public static Image Icon(Transform parent, string name, float x, float y, float size, Sprite sprite)
        {
            var rt = Node(parent, name);
            Rect(rt, x, y, size, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            // A null sprite leaves a faint 8% white square, so the slot stays visible.
            img.color = sprite != null ? Color.white : new Color(1, 1, 1, 0.08f);
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Picks the largest unit whose threshold the absolute value reaches; 1500000 gives "1.50
        /// MJ", 2500 gives "2.5 kJ", and negatives get the same unit as their magnitude.
        /// </summary>
        public static string FmtEnergy(long joule)
        {
            double v = joule;
            if (Math.Abs(v) >= 1e18) return (v / 1e18).ToString("F2") + " EJ";
            if (Math.Abs(v) >= 1e15) return (v / 1e15).ToString("F2") + " PJ";
            if (Math.Abs(v) >= 1e12) return (v / 1e12).ToString("F2") + " TJ";
            if (Math.Abs(v) >= 1e9)  return (v / 1e9).ToString("F2") + " GJ";
            if (Math.Abs(v) >= 1e6)  return (v / 1e6).ToString("F2") + " MJ";
            if (Math.Abs(v) >= 1e3)  return (v / 1e3).ToString("F1") + " kJ";
            return v.ToString("F0") + " J";
        }

        /// <summary>
        /// Same scheme as FmtEnergy but capped at PW, so values of 1e18 and more are still shown in
        /// PW.
        /// </summary>
        public static string FmtPower(double wattPerSec)
        {
            double v = wattPerSec;
            if (Math.Abs(v) >= 1e15) return (v / 1e15).ToString("F2") + " PW";
            if (Math.Abs(v) >= 1e12) return (v / 1e12).ToString("F2") + " TW";
            if (Math.Abs(v) >= 1e9)  return (v / 1e9).ToString("F2") + " GW";
            if (Math.Abs(v) >= 1e6)  return (v / 1e6).ToString("F2") + " MW";
            if (Math.Abs(v) >= 1e3)  return (v / 1e3).ToString("F1") + " kW";
            return v.ToString("F0") + " W";
        }
    }
}
