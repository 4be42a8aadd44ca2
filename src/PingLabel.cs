/*
 * Spawn builds a TextMeshPro label on the HUD canvas for a PhysGrabObject, copies font and colour
 * from the game's world-space UI settings when present, and registers it in a static list after
 * destroying older labels for the same target and line. Each frame Update places it above or below
 * the target's renderer bounds, counts down its timer and fades it out once the timer passes zero.
 * Only the label whose target lies nearest the camera's view direction, within its look angle,
 * shows text; the text is typed out, taken from _dynamicText, or taken from _live with an optional
 * colour. OnDestroy removes the label from the list, so ClearLabels and the duplicate check scan
 * only live labels.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PingIt;

/// <summary>
/// Floating UI label anchored to a world position, sized and colored by the game's
/// UI settings (WorldSpaceUIValue singleton).
/// </summary>
internal class PingLabel : MonoBehaviour {
    /// <summary>
    /// Spawn adds each label, OnDestroy removes it, and Update scans the list to pick the single
    /// label that types.
    /// </summary>
    private static readonly List<PingLabel> _active = new();

    private PhysGrabObject _target;
    /// <summary>
    /// Captured once at spawn; renderers destroyed later compare equal to null and are skipped when
    /// the bounds are built.
    /// </summary>
    private MeshRenderer[] _renderers = Array.Empty<MeshRenderer>();
    private TextMeshProUGUI _text = null!;
    private RectTransform _rect = null!;
    /// <summary>
    /// Seconds left at full opacity; it goes negative during the fade, and the label is destroyed
    /// at -_fadeTime.
    /// </summary>
    private float _timer;
    private float _fadeTime = 0.5f;
    private Color _baseColor;
    private string _fullText = "";
    /// <summary>
    /// Kept as a float so the fractional characters of each frame add up; reset whenever the label
    /// stops typing.
    /// </summary>
    private float _typeProgress;
    private float _lookAngle;
    private bool _aboveBracket;
    /// <summary>
    /// If set, this takes precedence over _live, and either one replaces _fullText; both are called
    /// only on frames when the label is typing.
    /// </summary>
    internal Func<string> _dynamicText;
    internal Func<(string, Color?)> _live;

    internal static PingLabel Spawn(PhysGrabObject target, string label, float duration,
        float lookAngle = 10f, bool above = false, Color? color = null) {
        WorldSpaceUIValue settings = WorldSpaceUIValue.instance;

        var go = new GameObject("PingIt_ValueLabel");
        RectTransform parent = HUDCanvas.instance.rect;
        go.transform.SetParent(parent, false);
        var text = go.AddComponent<TextMeshProUGUI>();
        Color baseColor;
        if (settings != null) {
            TextMeshProUGUI src = settings.GetComponent<TextMeshProUGUI>();
            if (src != null) {
                text.font = src.font;
                text.fontSharedMaterial = src.fontSharedMaterial;
                text.fontSize = settings.textSizeValue;
            }
            baseColor = settings.colorValue;
        } else {
            // Fallback when there is no settings singleton.
            text.fontSize = 36f;
            baseColor = new Color(0.4f, 0.85f, 0.3f);
        }
        // The config multiplier applies on top of the chosen size, e.g. the fallback 36 with a
        // multiplier of 1.5 gives 54.
        text.fontSize *= PingIt.cfgTextSize.Value;
        text.text = "";
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        text.color = PingIt.WithAlpha(baseColor, 0f);

        // One label per target per line at a time.
        for (int i = _active.Count - 1; i >= 0; i--) {
            if (_active[i]._target == target && _active[i]._aboveBracket == above) {
                Object.Destroy(_active[i].gameObject);
            }
        }

        var pingLabel = go.AddComponent<PingLabel>();
        pingLabel._target = target;
        pingLabel._renderers = target.GetComponentsInChildren<MeshRenderer>();
        pingLabel._text = text;
        pingLabel._rect = go.GetComponent<RectTransform>();
        pingLabel._fullText = label;
        pingLabel._timer = duration;
        // An explicit colour overrides the settings or fallback colour.
        pingLabel._baseColor = color ?? baseColor;
        pingLabel._lookAngle = lookAngle;
        pingLabel._aboveBracket = above;
        _active.Add(pingLabel);
        return pingLabel;
    }

    internal static void ClearLabels(PhysGrabObject target) {
        for (int i = _active.Count - 1; i >= 0; i--) {
            if (_active[i]._target == target) {
                Object.Destroy(_active[i].gameObject);
            }
        }
    }

    private void OnDestroy() {
        _active.Remove(this);
    }

    /// <summary>
    /// Falls back to PingIt.GetCenter when no captured renderer still exists.
    /// </summary>
    private Vector2 GetBelowBracketPosition() {
        // Combined bounds of all renderers, anchored below the object's lowest point.
        bool any = false;
        Bounds bounds = new();
        for (int i = 0; i < _renderers.Length; i++) {
            if (_renderers[i] == null) {
                continue;
            }
            if (!any) {
                bounds = _renderers[i].bounds;
                any = true;
            } else {
                bounds.Encapsulate(_renderers[i].bounds);
            }
        }
        Vector3 anchor = any
            ? new Vector3(bounds.center.x, bounds.min.y, bounds.center.z)
            : PingIt.GetCenter(_target);
        Vector3 screen = SemiFunc.UIWorldToCanvasPosition(anchor);
        // Shifted 40 canvas units down, e.g. an anchor projected to y 300 puts the label at y 260.
        return new Vector2(screen.x, screen.y - 40f);
    }

    private Vector2 GetAboveBracketPosition() {
        // Combined bounds of all renderers, anchored above the object's highest point.
        bool any = false;
        Bounds bounds = new();
        for (int i = 0; i < _renderers.Length; i++) {
            if (_renderers[i] == null) {
                continue;
            }
            if (!any) {
                bounds = _renderers[i].bounds;
                any = true;
            } else {
                bounds.Encapsulate(_renderers[i].bounds);
            }
        }
        Vector3 anchor = any
            ? new Vector3(bounds.center.x, bounds.max.y, bounds.center.z)
            : PingIt.GetCenter(_target);
        Vector3 screen = SemiFunc.UIWorldToCanvasPosition(anchor);
        // Mirrors the below position: 40 canvas units above the top of the bounds.
        return new Vector2(screen.x, screen.y + 40f);
    }

    private float AngleToCamera(Camera cam) {
        if (_target == null) {
            // A missing target gets the largest angle, so it can neither pass a look-angle check
            // nor beat another label.
            return float.MaxValue;
        }
        Vector3 toTarget = (PingIt.GetCenter(_target) - cam.transform.position).normalized;
        return Vector3.Angle(cam.transform.forward, toTarget);
    }

    private void Update() {
        if (_target == null || HUDCanvas.instance == null) {
            Object.Destroy(gameObject);
            return;
        }

        _timer -= Time.deltaTime;
        // E.g. a duration of 3 keeps the label for 3.5 s in total: 3 s opaque, then 0.5 s of fade.
        if (_timer <= -_fadeTime) {
            Object.Destroy(gameObject);
            return;
        }

        if (PingIt._mainCam == null) {
            // The camera is cached in a field shared by all labels and fetched again only while it
            // is null.
            PingIt._mainCam = Camera.main;
        }
        _rect.anchoredPosition = _aboveBracket
            ? GetAboveBracketPosition()
            : GetBelowBracketPosition();

        // Only the label closest to the screen center (by angle) types itself out;
        // the rest stay blank, so overlapping labels never fight for screen space.
        bool typing = false;
        if (PingIt._mainCam != null) {
            float myAngle = AngleToCamera(PingIt._mainCam);
            // E.g. with a look angle of 10, targets at 4° and 7° leave only the 4° label typing;
            // other labels are compared regardless of their own look angle, and equal angles let
            // both type.
            if (myAngle <= _lookAngle) {
                bool winner = true;
                foreach (PingLabel other in _active) {
                    if (other == this) {
                        continue;
                    }
                    if (other.AngleToCamera(PingIt._mainCam) < myAngle) {
                        winner = false;
                        break;
                    }
                }
                typing = winner;
            }
        }
        if (_dynamicText != null) {
            _text.text = typing ? _dynamicText() : "";
        } else if (_live != null) {
            // Live text and colour follow the target the same way; a colour replaces the base one.
            (string liveText, Color? liveColor) = typing ? _live() : ("", null);
            _text.text = liveText;
            if (liveColor.HasValue) {
                _baseColor = liveColor.Value;
            }
        } else if (typing) {
            // 50 characters per second, so a 20-character label is fully shown after 0.4 s of
            // typing.
            _typeProgress += Time.deltaTime * 50f;
            int visible = Mathf.Min((int)_typeProgress, _fullText.Length);
            _text.text = _fullText.Substring(0, visible);
        } else {
            // Losing the typing turn restarts the typing from the first character next time.
            _typeProgress = 0f;
            _text.text = "";
        }

        // E.g. a timer of -0.25 with a 0.5 fade gives alpha 1 + (-0.5) = 0.5.
        float alpha = _timer < 0f ? Mathf.Clamp01(1f + _timer / _fadeTime) : 1f;
        _text.color = PingIt.WithAlpha(_baseColor, alpha);
    }
}
