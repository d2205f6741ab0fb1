/*
 * Exercises the example scene's UI through simulated keys, mouse and scroll: camera switching and
 * orbits, language and quality choices, the status line, tooltips, the sliding panel, the shelf,
 * the settings menu, the keyboard hint and the version and test-script fields. Every test starts
 * with Play, which clears port listeners, builds the scene into s, applies an optional setup
 * before StartPlay as an inspector would, and runs two frames so start-up code has run. The input
 * helpers then change input state and advance frames, and assertions read s afterwards. Dispose
 * puts the global quality level back after the base cleanup because several tests change it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CncDevice;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;
using static UnityEngine.EngineHost;

/// <summary>
/// The example scene's UI driven from the host, each test in its own SPUP_ROOT and PlayerPrefs folder.
/// </summary>
public sealed class UiTests : SceneTest {
    /// <summary>
    /// A screen point clear of the UI, used where drags or clicks must reach the scene or count as
    /// outside a menu.
    /// </summary>
    private static readonly Vector2 Free = new(960, 600);
    /// <summary>
    /// Assigned by Play; null until a test calls it.
    /// </summary>
    private Example.Scene s;

    public override void Dispose() {
        base.Dispose();
        // Level 1 is what a start with no saved level applies, as the quality test's first row
        // shows.
        QualitySettings.SetQualityLevel(1);
    }

    /// <summary>Builds the scene, set up as an inspector would, and plays two frames.</summary>
    private void Play(Action<Example.Scene> setup = null) {
        ClearPortListeners();
        s = Example.Scene.Build();
        setup?.Invoke(s);
        StartPlay();
        Frames(2);
    }

    private static void Press(Key key) {
        // Key down in one frame and up in the next, giving exactly one press per call.
        foreach (var down in new[] { true, false }) {
            SetKey(key, down);
            Frames(1);
        }
    }

    /// <summary>Rests the mouse at a point, then in one frame presses or not, moves and scrolls.</summary>
    private static void Look(Vector2 at, bool press, float dx, float dy, float scroll = 0) {
        // The first frame settles the mouse so the press, the (dx, dy) move and the scroll all
        // land in the second; the button is released without a further frame.
        MoveMouse(at);
        Frames(1);
        SetMouseButton(press);
        MoveMouse(at + new Vector2(dx, dy));
        Scroll(new Vector2(0, scroll));
        Frames(1);
        SetMouseButton(false);
    }

    /// <summary>
    /// Compares look directions instead of quaternions, so equal aim with a different roll or sign
    /// still passes; Vector3 equality is approximate.
    /// </summary>
    private static void Turned(CameraOrbit o, float pitch, float yaw) =>
        Assert.True(o.transform.localRotation * Vector3.forward == Quaternion.Euler(pitch, yaw, 0) * Vector3.forward);

    /// <summary>
    /// Only the given camera of three may have its highlight on and be active in the hierarchy; the
    /// other two must have both off.
    /// </summary>
    private void Active(int camera, string name) {
        Assert.Equal(name, s.CameraNameLabel.text);
        for (var i = 0; i < 3; i++)
            Assert.Equal((i == camera, i == camera), (s.CameraHighlights[i].activeSelf, s.CameraList[i].gameObject.activeInHierarchy));
    }

    private void Shows(string text, Color color) => Assert.Equal((text, color), (s.StatusLine.text, s.StatusLine.color));

    [Fact]
    public void CamerasSwitchByButtonsAndKeysAndResetOrbits() {
        // The top camera's orbit starts inactive in the scene.
        Play(s => s.CameraOrbits[1].gameObject.SetActive(false));
        Click(s.CameraButtons[2]);
        Active(2, "TOOL");
        // C cycles the cameras: from TOOL (2) it wraps to FRONT (0), then TOP (1).
        Press(Key.C);
        Active(0, "FRONT");
        Press(Key.C);
        Active(1, "TOP");
        var o = s.CameraOrbits;
        // Each orbit keeps its own angle and clamps it: dragging up on TOP stops at pitch 80,
        // dragging down on FRONT at -20.
        Look(Free, true, 0, -100);
        Click(s.CameraButtons[0]);
        Look(Free, true, 0, 100);
        Turned(o[0], -20, 0);
        // R resets only the active orbit, so FRONT returns to 0 while TOP keeps 80 until it is
        // active and reset directly.
        Press(Key.R);
        Turned(o[0], 0, 0);
        Turned(o[1], 80, 0);
        Click(s.CameraButtons[1]);
        s.Cameras.resetActiveCameraOrbit();
        Turned(o[1], 0, 0);
    }

    [Theory]
    [InlineData(false, true, 0, -100, 1000, 80, 0, 0.5f)] // to maxX, maxZoom
    [InlineData(false, true, 12, 100, 120, -20, 10, 0.12f)] // to minX; yaw free
    [InlineData(false, true, 12, -6, -500, 5, 10, 0f)] // to minZoom
    [InlineData(false, false, 0, -100, 0, 0, 0, 0f)] // no button
    [InlineData(true, true, 0, -100, 1000, 0, 0, 0f)] // over UI: neither
    public void OrbitTurnsOnDragsAndZooms(bool overUi, bool press, float dx, float dy, float scroll, float pitch, float yaw, float zoom) {
        Play();
        Look(overUi ? s.StatusLine.transform.position : Free, press, dx, dy, scroll);
        // 200 frames let smoothing settle; e.g. the first row's drag up clamps pitch at 80 and
        // scroll 1000 clamps zoom at 0.5, while over the UI nothing changes.
        Frames(200);
        Turned(s.CameraOrbits[0], pitch, yaw);
        var camera = s.CameraList[0].transform;
        // Zoom is the camera's distance from its parent, compared to three decimals.
        Assert.Equal(zoom, (camera.position - camera.parent.position).magnitude, 3);
    }

    [Fact]
    public void LanguageChoiceSwitchesTextsAndHoldsAfterARestart() {
        using var device = Device.Start(Root);
        Play();
        // Waits up to 2000 frames, 2 ms apart, for the connection before the "#6,1" reading, which
        // the status line shows as machine enabled.
        for (var i = 0; i < 2000 && s.StatusLabel.text != "Connected"; i++, Thread.Sleep(2)) RunFrame();
        s.Reader.ReadCompleteString("#6,1");
        var (menu, shown) = (s.LanguageDropdown, s.LanguageDropdown.captionText);
        Assert.Equal(new[] { "English", "German", "English" }, menu.options.Select(o => o.text).Append(shown.text));
        // Setting value raises the change at once; the asserts follow without any frame.
        menu.value = 1;
        Assert.Equal(("VORNE", "Verbunden", "Maschine freigegeben", "German"),
            (s.CameraNameLabel.text, s.StatusLabel.text, s.StatusLine.text, shown.text));
        // The choice is written as a tab-separated line to PlayerPrefs.txt under Root.
        Assert.Contains("SelectedLocale\tde", File.ReadAllLines(Path.Combine(Root, "PlayerPrefs.txt")));
        EngineHost.Quit();
        // A fresh Play after Quit must read the saved locale back at start.
        Play();
        Assert.Equal(("de", "VORNE", "German"),
            (LocalizationSettings.SelectedLocale.Identifier.Code, s.CameraNameLabel.text, s.LanguageDropdown.captionText.text));
    }

    [Theory]
    [InlineData(-1, 1)]
    [InlineData(0, 0)]
    [InlineData(2, 2)]
    public void QualityAppliesTheSavedLevelAndSavesAChoice(int saved, int level) {
        // With -1 no key is written, so start falls back to level 1 and does not save one; 0 and 2
        // are applied as saved.
        if (saved >= 0) PlayerPrefs.SetInt("Quality_Level", saved);
        PlayerPrefs.Save();
        Play();
        Assert.Equal((level, QualitySettings.names[level], saved >= 0),
            (QualitySettings.GetQualityLevel(), s.QualityDropdown.captionText.text, PlayerPrefs.HasKey("Quality_Level")));
        Assert.Equal(QualitySettings.names, s.QualityDropdown.options.Select(o => o.text));
        // The next level modulo three, e.g. 2 becomes 0.
        var pick = (level + 1) % 3;
        s.QualityDropdown.value = pick;
        EngineHost.Reset();
        // Both the applied level and the saved value must equal the pick after EngineHost.Reset.
        Assert.Equal((pick, pick), (QualitySettings.GetQualityLevel(), PlayerPrefs.GetInt("Quality_Level", -1)));
    }

    [Fact]
    public void StatusShowsLocalizedTextInItsColourAndFollowsTheLocale() {
        Play();
        var orange = new Color(1f, 0.6f, 0f);
        // The firmware reading formats as "Firmware 1.2" in its entry's colour, and "#6,0" shows
        // machine disabled in orange.
        s.Reader.ReadCompleteString("#8,1,2");
        Shows("Firmware 1.2", new Color(0.7f, 0.85f, 1f));
        s.Reader.ReadCompleteString("#6,0");
        Shows("Machine disabled", orange);
        // Switching language re-translates the current status and keeps its colour; after
        // ClearStatus a switch leaves the line empty.
        s.LanguageDropdown.value = 1;
        Shows("Maschine gesperrt", orange);
        s.Status.ClearStatus();
        s.LanguageDropdown.value = 0;
        Assert.Equal("", s.StatusLine.text);
    }

    [Theory]
    [InlineData("firmware", true, "", "Firmware {0}")]
    [InlineData("firmware", false, "1.2", "Firmware {0}")]
    [InlineData("Homing", true, "1,2", "Homing (1, 2)")]
    [InlineData("Homing", true, "", "Homing")]
    public void StatusFormatsOnlyWhereItsEntrySays(string key, bool formats, string args, string text) {
        // Formatting is switched only on entry 0; without arguments a template is shown
        // unformatted, braces included, and the expected colour is the matching entry's or
        // fallbackColor when no entry matches, as for "Homing (1, 2)".
        Play(x => x.Status.statusEntries[0].supportsFormatting = formats);
        s.Status.SetStatus(key, args.Split(',', StringSplitOptions.RemoveEmptyEntries));
        Shows(text, s.Status.statusEntries.Find(e => e.statusKey == key)?.textColor ?? s.Status.fallbackColor);
    }

    [Fact]
    public void HoveredTriggerShowsTheTooltipAtTheMouse() {
        Play();
        var tip = s.Tooltip;
        Vector2 at = s.SetNullPointButton.transform.position;
        MoveMouse(at);
        // Two frames after hovering, the tooltip shows the trigger's header and content at the
        // mouse with width 300.
        Frames(2);
        Assert.Equal((true, "NULL POINT", "Sets the null point to the current position.", 300f, (Vector3)at),
            (tip.gameObject.activeSelf, tip.headerField.text, tip.contentField.text, tip.layoutElement.preferredWidth, tip.transform.position));
        MoveMouse(Free);
        // Leaving the trigger hides it after one frame.
        Frames(1);
        Assert.False(tip.gameObject.activeSelf);
    }

    [Theory]
    [InlineData("Sets the null point to the current position.", "", 100, 1000, 300, 28.8, -0.05, 1.05)]
    [InlineData("Short", "A HEADER OF MORE THAN 31 LETTERS", 1800, 1000, 300, 54.4, 1.05, 1.05)]
    [InlineData("Short", "HEAD", 100, 100, -1, 54.4, -0.05, -0.05)]
    [InlineData("", "HEAD", 1800, 100, -1, 33.6, 1.05, -0.05)]
    [InlineData("Short", "HEAD", 960, 800, -1, 54.4, 1.05, -0.05)] // middle: bottom right
    public void TooltipSizesToItsTextWithPivotAwayFromEdges(string content, string header, float x, float y, float width,
        double height, float px, float py) {
        Play();
        TooltipSystem.Show(content, header);
        MoveMouse(new Vector2(x, y));
        // Width is 300 for long content or a header over 31 letters and -1 otherwise; the pivot
        // flips to keep the tip on screen, e.g. the mouse at (100, 1000) gives pivot (-0.05,
        // 1.05).
        Frames(1);
        var tip = s.Tooltip;
        Assert.Equal(height, tip.layoutElement.preferredHeight, 3);
        Assert.Equal((width, true, true),
            (tip.layoutElement.preferredWidth, tip.rectTransform.pivot == new Vector2(px, py), tip.transform.position == new Vector3(x, y)));
    }

    [Theory]
    [InlineData(true, -150)]
    [InlineData(false, 530)]
    public void PanelSlidesAndSwapsTheArrow(bool toRight, float hidden) {
        Play(x => x.MachinePanel.toggleRightDirection = toRight);
        var (panel, arrow) = ((RectTransform)s.MachinePanel.transform, s.MachinePanelButton.GetComponent<Image>());
        // Each click slides the panel between x 190 and the hidden position (-150 or 530) with y
        // staying 960, and swaps the arrow sprite; 40 frames finish the slide.
        foreach (var (at, sprite) in new[] { (190f, toRight), (hidden, !toRight), (190f, toRight) }) {
            Assert.Equal((at, 960f, sprite ? "ArrowRight" : "ArrowLeft"), (panel.anchoredPosition.x, panel.anchoredPosition.y, arrow.sprite.name));
            Click(s.MachinePanelButton);
            Frames(40);
        }
    }

    [Fact]
    public void ShelfScrollsThreeItemsAClick() {
        Play();
        var (content, left, right) = (s.Shelf.content, s.Shelf.arrowLeftButton.gameObject, s.Shelf.arrowRightButton.gameObject);
        Vector2 l = left.transform.position, r = right.transform.position;
        // Each second quick click comes mid-scroll and is dropped; the third pair hits a hidden arrow.
        foreach (var (at, x) in new[] { (r, -360f), (r, -600f), (r, -600f), (l, -360f), (l, -120f) }) {
            Click(at);
            Click(at);
            Frames(30);
            // A click moves the content 240; the right arrow stays active only while x > -600 and
            // the left only while x < -120.
            Assert.Equal((x, x > -600, x < -120), (content.anchoredPosition.x, right.activeSelf, left.activeSelf));
        }
    }

    [Fact]
    public void SettingsMenuClosesOnOutsideClicksAndOpensTheWebSite() {
        Play();
        var closed = 0;
        // Counts onCloseMenu calls so closes by an outside click can be told from toggles by the
        // opener.
        s.SettingsClose.onCloseMenu.AddListener(() => closed++);
        void Is(int n, bool open) => Assert.Equal((n, open), (closed, s.SettingsPanel.activeSelf));
        Click(s.SettingsButton);
        // Clicks on the panel's background and on the website button count as inside, so the menu
        // stays open.
        Click(new Vector2(1550, 830)); // the panel's own background
        Click(s.WebsiteButton);
        Is(0, true);
        // Opening the site also copies its address to the clipboard and logs an OpenURL line.
        Assert.Equal("https://example.com/cnc-twin", GUIUtility.systemCopyBuffer);
        lock (Log) Assert.Contains("OpenURL: https://example.com/cnc-twin", Log);
        Click(s.SettingsButton); // the opener toggles it
        Is(0, false);
        Click(s.SettingsButton);
        Click(Free);
        // Only the outside click raised onCloseMenu; the opener's toggle closed the menu without
        // it.
        Is(1, false);
        // With the opener's toggle off, a click on it still counts as inside.
        Click(s.SettingsButton);
        s.SettingsButton.enabled = false;
        Click(s.SettingsButton);
        Is(1, true);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KeyboardButtonSwitchesTextAndHintLeaves(bool atOnce) {
        Play();
        var text = s.KeyboardButtonText.GetComponent<TMPro.TMP_Text>();
        Click(s.KeyboardButton);
        var on = text.text;
        Click(s.KeyboardButton);
        // The label flips with each click.
        Assert.Equal(("Keyboard: on", "Keyboard: off"), (on, text.text));
        if (atOnce) Click(s.KeyboardHintCloseButton);
        else {
            Frames(170); // it leaves 180 frames after the first click
            Assert.True(s.KeyboardHint);
            Frames(10);
        }
        Assert.False(s.KeyboardHint);
    }

    [Fact]
    public void VersionAndTestScript() {
        // A value set before play is never logged; one set at run time is logged once a frame,
        // three times here, and emptying it stops further "run time" lines.
        Play(x => x.TestScript.Item1 = "inspector");
        Assert.Equal("1.0.0", s.VersionLabel.text);
        foreach (var item in new[] { "run time", "" }) {
            s.TestScript.Item2 = item;
            Frames(3);
        }
        lock (Log) Assert.Equal((0, 3), (Log.Count(l => l == "inspector"), Log.Count(l => l == "run time")));
    }
}
