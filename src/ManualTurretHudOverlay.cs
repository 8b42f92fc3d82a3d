/*
 * Draws an IMGUI overlay for the manual turret that the local player is using: the ammo count as
 * large digits and heat as a segmented bar. One persistent GameObject hosts the component, created
 * on demand by Ensure. SetActiveTurret stores a turret hint, which ResolveActiveTurret keeps while
 * the player still uses that turret and otherwise replaces by searching. On each repaint, OnGUI
 * resolves the turret and refreshes ammo and heat at most once per frame. It then reads layout
 * options from the block's properties, falling back to defaults scaled by screen height, and draws
 * labels, the digits with shadow and glow, and the heat strip.
 */
using UnityEngine;

public sealed class ManualTurretHudOverlay : MonoBehaviour {
    /// <summary>
    /// Singleton set only by Ensure; a non-null value means the overlay already exists.
    /// </summary>
    private static ManualTurretHudOverlay instance;
    /// <summary>
    /// Static so SetActiveTurret can set it without an instance; ResolveActiveTurret overwrites it
    /// with its search result, which may be null.
    /// </summary>
    private static TileEntityPoweredRangedTrap activeTurret;
    private GUIStyle digitStyle;
    private GUIStyle digitShadowStyle;
    private GUIStyle digitGlowStyle;
    private GUIStyle labelStyle;
    private GUIStyle labelShadowStyle;
    private Texture2D whiteTexture;
    /// <summary>
    /// Time.frameCount is never negative, so -1 forces a refresh on the first draw.
    /// </summary>
    private int cachedFrame = -1;
    private TileEntityPoweredRangedTrap cachedTurret;
    private ManualTurretController cachedController;
    private string cachedAmmoText = "0";
    private float cachedHeat;
    private string ammoLabel = "AMMO";
    private string heatLabel = "HEAT";

    /// <summary>
    /// Safe to call repeatedly; DontDestroyOnLoad keeps the overlay alive across scene loads.
    /// </summary>
    public static void Ensure() {
        if (instance != null)
            return;

        GameObject go = new GameObject("MountedMinigunMountedDisplayOverlay");
        UnityEngine.Object.DontDestroyOnLoad(go);
        instance = go.AddComponent<ManualTurretHudOverlay>();
    }

    public static void SetActiveTurret(TileEntityPoweredRangedTrap tileEntity) {
        Ensure();
        // A turret that IsManual rejects clears the hint to null, so the next draw searches for
        // one instead.
        activeTurret = ManualTurretRuntime.IsManual(tileEntity) ? tileEntity : null;
    }

    private void Awake() {
        whiteTexture = Texture2D.whiteTexture;
        ammoLabel = Localize("manualMinigunHudAmmo", "AMMO");
        heatLabel = Localize("manualMinigunHudHeat", "HEAT");
    }

    private void OnGUI() {
        Event e = Event.current;
        // OnGUI runs for several event types per frame; drawing only on Repaint avoids repeated
        // work for layout and input events.
        if (e == null || e.type != EventType.Repaint)
            return;

        EntityPlayerLocal player = GameManager.Instance?.World?.GetPrimaryPlayer();
        if (player == null)
            return;

        TileEntityPoweredRangedTrap turret = ResolveActiveTurret(player);
        if (turret == null)
            return;

        RefreshCachedTurretState(turret);

        DynamicProperties props = turret.blockValue.Block.Properties;
        // Defaults at a screen height of 1080: font round(51.84)=52, width 221.4, label font
        // max(10, round(14.56))=15.
        int fontSize = props.Values.ContainsKey("DisplayHudFontSize") ? props.GetInt("DisplayHudFontSize") : Mathf.RoundToInt(Screen.height * 0.048f);
        float width = props.Values.ContainsKey("DisplayHudWidth") ? props.GetFloat("DisplayHudWidth") : Screen.height * 0.205f;
        int labelFontSize = props.Values.ContainsKey("DisplayHudLabelFontSize") ? props.GetInt("DisplayHudLabelFontSize") : Mathf.Max(10, Mathf.RoundToInt(fontSize * 0.28f));
        EnsureStyles(fontSize, labelFontSize);

        // A missing property means true, so labels are shown unless the block turns them off.
        bool showLabels = !props.Values.ContainsKey("DisplayHudShowLabels") || props.GetBool("DisplayHudShowLabels");
        Rect rect = ResolveDisplayRect(turret, width, fontSize);

        // A lower depth draws this GUI above other OnGUI scripts.
        GUI.depth = -1000;

        if (showLabels) {
            // The label band ends 2 px below the top of the digit rect, so it sits just above the
            // digits.
            DrawLabel(new Rect(rect.x, rect.y - labelFontSize + 2f, rect.width, labelFontSize + 3f), ammoLabel, TextAnchor.MiddleCenter);
        }

        bool drawDigitGlow = !props.Values.ContainsKey("DisplayHudDigitGlow") || props.GetBool("DisplayHudDigitGlow");
        if (drawDigitGlow) {
            // Draw order matters: the glow copies at ±2 px go first, then the shadow, then the
            // main digits on top.
            GUI.Label(Offset(rect, -2f, 0f), cachedAmmoText, digitGlowStyle);
            GUI.Label(Offset(rect, 2f, 0f), cachedAmmoText, digitGlowStyle);
        }
        GUI.Label(Offset(rect, 2f, 2f), cachedAmmoText, digitShadowStyle);
        GUI.Label(rect, cachedAmmoText, digitStyle);

        bool drawHeatStrip = !props.Values.ContainsKey("DisplayHudShowHeatStrip") || props.GetBool("DisplayHudShowHeatStrip");
        if (drawHeatStrip) {
            // Properties are clamped to 0.35–1 of the digit width and 8–24 segments, so extreme
            // values cannot collapse or crowd the strip.
            float widthRatio = props.Values.ContainsKey("DisplayHudHeatWidthRatio") ? Mathf.Clamp(props.GetFloat("DisplayHudHeatWidthRatio"), 0.35f, 1f) : 0.72f;
            int segments = props.Values.ContainsKey("DisplayHudHeatSegments") ? Mathf.Clamp(props.GetInt("DisplayHudHeatSegments"), 8, 24) : 16;
            float stripWidth = rect.width * widthRatio;
            // At least 4 px tall; at a height of 1080 it is about 6 px.
            float stripHeight = Mathf.Max(4f, Screen.height * 0.0056f);
            float stripX = rect.center.x - stripWidth * 0.5f;
            // The strip starts 5% of its height above the bottom of the digit rect, so it slightly
            // overlaps it.
            float stripY = rect.yMax - stripHeight * 0.05f;
            if (showLabels) {
                DrawLabel(new Rect(stripX, stripY + stripHeight + 1f, stripWidth, labelFontSize + 2f), heatLabel, TextAnchor.UpperCenter);
            }
            DrawHeatSegments(stripX, stripY, stripWidth, stripHeight, cachedHeat, segments);
        }
    }

    private void RefreshCachedTurretState(TileEntityPoweredRangedTrap turret) {
        // The cache is keyed on both frame and turret identity, so a turret switch within one
        // frame still refreshes.
        if (cachedFrame == Time.frameCount && ReferenceEquals(cachedTurret, turret))
            return;

        cachedFrame = Time.frameCount;
        cachedTurret = turret;
        cachedController = ManualTurretRuntime.GetController(turret);
        cachedAmmoText = ManualTurretRuntime.CountAmmo(turret).ToString();
        // Heat is held within 0–1; without a controller it reads as 0 and no segments light.
        cachedHeat = Mathf.Clamp01(cachedController?.GetHeatRatio() ?? 0f);
    }

    private static Rect ResolveDisplayRect(TileEntityPoweredRangedTrap turret, float width, int fontSize) {
        DynamicProperties props = turret.blockValue.Block.Properties;
        // The rect is 8 px taller than the font, leaving room for the 2 px shadow offset.
        float height = fontSize + 8f;
        float centerRatioX = props.Values.ContainsKey("DisplayHudX") ? props.GetFloat("DisplayHudX") : 0.5000f;
        float topRatioY = props.Values.ContainsKey("DisplayHudY") ? props.GetFloat("DisplayHudY") : 0.6880f;
        float screenOffsetX = props.Values.ContainsKey("DisplayHudScreenOffsetX") ? props.GetFloat("DisplayHudScreenOffsetX") : 0f;
        float screenOffsetY = props.Values.ContainsKey("DisplayHudScreenOffsetY") ? props.GetFloat("DisplayHudScreenOffsetY") : 0f;
        // The ratio places the centre, not the left edge. For example, 1920 wide, ratio 0.5 and
        // width 221.4 give x = 960 − 110.7 = 849.3. Pixel offsets are added after clamping, so
        // they can move the rect off screen.
        float x = Screen.width * Mathf.Clamp01(centerRatioX) - width * 0.5f + screenOffsetX;
        float y = Screen.height * Mathf.Clamp01(topRatioY) + screenOffsetY;
        return new Rect(x, y, width, height);
    }

    private static Rect Offset(Rect rect, float dx, float dy) {
        rect.x += dx;
        rect.y += dy;
        return rect;
    }

    private static TileEntityPoweredRangedTrap ResolveActiveTurret(EntityPlayerLocal player) {
        // The hint is kept only while it is still manual and this player is its current user;
        // otherwise a search runs, and a null result makes OnGUI skip drawing.
        if (ManualTurretRuntime.IsManual(activeTurret) && ManualTurretRuntime.GetCurrentUserEntityId(activeTurret) == player.entityId)
            return activeTurret;

        activeTurret = ManualTurretRuntime.FindManualTurretUsedBy(player);
        return activeTurret;
    }

    /// <summary>
    /// Styles are built lazily because GUI.skin is only usable inside OnGUI. Font sizes are
    /// reapplied every call because each turret block can set its own.
    /// </summary>
    private void EnsureStyles(int fontSize, int labelFontSize) {
        if (digitStyle == null) {
            digitStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Overflow,
                normal = { textColor = DigitColor }
            };
        }

        if (digitShadowStyle == null) {
            digitShadowStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Overflow,
                normal = { textColor = DigitShadowColor }
            };
        }

        if (digitGlowStyle == null) {
            digitGlowStyle = new GUIStyle(GUI.skin.label) {
                alignment = TextAnchor.MiddleCenter,
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Overflow,
                normal = { textColor = DigitGlowColor }
            };
        }

        if (labelStyle == null) {
            labelStyle = new GUIStyle(GUI.skin.label) {
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Overflow,
                normal = { textColor = LabelColor }
            };
        }

        if (labelShadowStyle == null) {
            labelShadowStyle = new GUIStyle(GUI.skin.label) {
                fontStyle = FontStyle.Bold,
                clipping = TextClipping.Overflow,
                normal = { textColor = LabelShadowColor }
            };
        }

        digitStyle.fontSize = fontSize;
        digitShadowStyle.fontSize = fontSize;
        digitGlowStyle.fontSize = fontSize;
        labelStyle.fontSize = labelFontSize;
        labelShadowStyle.fontSize = labelFontSize;
    }

    private void DrawLabel(Rect rect, string text, TextAnchor alignment) {
        // The two label styles are shared, so alignment is set on every call before drawing.
        labelStyle.alignment = alignment;
        labelShadowStyle.alignment = alignment;
        GUI.Label(Offset(rect, 1f, 1f), text, labelShadowStyle);
        GUI.Label(rect, text, labelStyle);
    }

    private void DrawHeatSegments(float x, float y, float width, float height, float heat, int segments) {
        // The black border extends 2 px and the dark backing 1 px beyond the strip, giving a
        // two-step frame.
        DrawRect(new Rect(x - 2f, y - 2f, width + 4f, height + 4f), RailBorderColor);
        DrawRect(new Rect(x - 1f, y - 1f, width + 2f, height + 2f), RailBackColor);

        float gap = Mathf.Max(1f, width * 0.010f);
        // With the defaults at 1080, the strip width is 159.4, the gap 1.59 and the segment width
        // (159.4 − 23.9) / 16 ≈ 8.47.
        float segmentWidth = Mathf.Max(2f, (width - gap * (segments - 1)) / segments);
        // Rounded, so heat 0.5 with 16 segments lights 8, and heat below 1/32 lights none.
        int active = Mathf.RoundToInt(heat * segments);

        for (int i = 0; i < segments; i++) {
            float sx = x + i * (segmentWidth + gap);
            Rect seg = new Rect(sx, y, segmentWidth, height);
            DrawRect(seg, SegmentOffColor);
            if (i >= active)
                continue;

            float progress = (i + 1f) / segments;
            // Colour depends on the segment's position, not on the heat. With 16 segments,
            // segments 1–10 are cool, 11–13 warn (from 0.6875) and 14–16 hot (from 0.875).
            Color color = progress >= 0.86f ? SegmentHotColor : progress >= 0.66f ? SegmentWarnColor : SegmentCoolColor;
            // The lit fill is inset 1 px, so the off colour stays visible as a thin frame around
            // it.
            DrawRect(new Rect(seg.x + 1f, seg.y + 1f, seg.width - 2f, seg.height - 2f), color);
        }
    }

    private void DrawRect(Rect rect, Color color) {
        // GUI.color tints every later draw, so it is restored to keep the tint from leaking into
        // the labels.
        Color oldColor = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(rect, whiteTexture);
        GUI.color = oldColor;
    }

    private static string Localize(string key, string fallback) {
        try {
            string localized = Localization.Get(key, false);
            // An empty result, or the key echoed back, counts as untranslated; any exception also
            // falls back to the English text.
            return string.IsNullOrEmpty(localized) || localized == key ? fallback : localized;
        } catch {
            return fallback;
        }
    }

    /// <summary>
    /// RGBA in 0–1; the glow's low alpha keeps its two side copies faint behind the solid digits.
    /// </summary>
    private static readonly Color DigitColor = new Color(1.0f, 0.05f, 0.015f, 0.98f);
    private static readonly Color DigitShadowColor = new Color(0.00f, 0.00f, 0.00f, 0.92f);
    private static readonly Color DigitGlowColor = new Color(1.0f, 0.02f, 0.00f, 0.16f);
    private static readonly Color LabelColor = new Color(1.0f, 0.22f, 0.08f, 0.72f);
    private static readonly Color LabelShadowColor = new Color(0f, 0f, 0f, 0.78f);
    private static readonly Color RailBorderColor = new Color(0f, 0f, 0f, 0.68f);
    private static readonly Color RailBackColor = new Color(0.018f, 0.010f, 0.006f, 0.52f);
    private static readonly Color SegmentOffColor = new Color(0.035f, 0.016f, 0.009f, 0.64f);
    private static readonly Color SegmentCoolColor = new Color(0.12f, 1.0f, 0.16f, 0.92f);
    private static readonly Color SegmentWarnColor = new Color(1.0f, 0.62f, 0.03f, 0.95f);
    private static readonly Color SegmentHotColor = new Color(1.0f, 0.02f, 0.01f, 0.96f);
}
