/*
 * Builds the program's scene in code. Build resets the engine host, creates a Scene and runs its
 * builders in a fixed order: first the machine hierarchy, the input object, the canvas and the
 * event system, then the UI that reads those fields, then the milling and serial parts. Small
 * static helpers make GameObjects, RectTransform UI elements, labels, buttons, dropdowns and
 * primitive placeholder shapes. SetField writes serialized fields through reflection, including
 * non-public ones, as the inspector would. The public fields keep a reference to every built
 * component, so callers can reach and drive any part of the scene after Build returns. Nothing
 * here starts play.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

namespace Example {
    /// <summary>
    /// The program's scene, built in code as the engine's scene loader would build it: every
    /// component on its GameObject, fields set and events wired as in the inspector, with blank
    /// placeholder art. Play is not started here.
    /// </summary>
    public sealed partial class Scene {
        /// <summary>The string table of the camera names, src/Localization/CameraStringTable.csv.</summary>
        public const string CameraTable = "CameraStringTable";
        /// <summary>The string table of the machine status, src/Localization/StatusStringTable.csv.</summary>
        public const string StatusTable = "StatusStringTable";

        // The machine: axis 1 moves z, axis 2 moves x, axis 3 moves y, axis 4 is the spindle.
        public GameObject MachineRoot;
        public MachineController Machine;
        public LimitManager Limits;
        public Transform Axis1, Axis2, Axis3, Spindle, RefPoint;
        /// <summary>Holds SPUPReader, SPUPSimulation, SPUPKeyboardInput and MachineInputSwitcher.</summary>
        public GameObject InputObject;
        public SPUPReader Reader;
        public SPUPSimulation Simulation;
        public SPUPKeyboardInput KeyboardInput;
        public MachineInputSwitcher InputSwitcher;
        /// <summary>The screen-space canvas all UI hangs under.</summary>
        public Canvas Canvas;
        public EventSystem EventSystem;

        // The machine panel (top left): coordinates, spindle, null point and their buttons.
        public PanelToggleHide MachinePanel;
        public Button MachinePanelButton;
        public TMP_Text CoordinatesLabel, SpindleLabel, NullPointLabel;
        public SerialDataValuesLabel Coordinates;
        public Image WarningImage;
        public NullPointIndicator NullPointIndicator;
        public Button SetNullPointButton, NullPointFromRefButton, NullPointToRefButton, ShowNullPointButton;
        public Button KeyboardButton;
        public SwitchText KeyboardButtonText;
        /// <summary>The null-point guide: Set (sets the null point, then closes after lastStepTime) and Close.</summary>
        public NullPointSetup NullPointSetup;
        public Button NullPointSetupSetButton, NullPointSetupCloseButton;
        /// <summary>The keyboard hint: leaves after its delay once the keyboard button is used, or at once by Close.</summary>
        public DestroySelf KeyboardHint;
        public Button KeyboardHintCloseButton;

        // The camera bar (bottom left).
        public CameraManager Cameras;
        /// <summary>
        /// These four lists run in parallel: index i in each belongs to the same camera, and
        /// BuildCameras fills all four together in one loop.
        /// </summary>
        public readonly List<CameraOrbit> CameraOrbits = new();
        public readonly List<Camera> CameraList = new();
        public readonly List<Button> CameraButtons = new();
        public readonly List<GameObject> CameraHighlights = new();
        public TMP_Text CameraNameLabel;

        // The settings menu (top right, below the USB bar): language, quality, web site.
        public TMProLanguageDropdown Language;
        public TMP_Dropdown LanguageDropdown;
        public URPQualitySwitcher Quality;
        public TMP_Dropdown QualityDropdown;
        public Button SettingsButton;
        public GameObject SettingsPanel;
        public ToggleSetActive SettingsToggle;
        public CloseMenuOnClickOutside SettingsClose;
        public Button WebsiteButton;
        public OpenUrl Website;

        // The item shelf, the status line, the version, tooltips and the serial test script.
        public ItemShelfHorizontal Shelf;
        public LocalizedStatusDisplay Status;
        public TMP_Text StatusLine;
        public AppVersionDisplay Version;
        public TMP_Text VersionLabel;
        public TooltipSystem Tooltips;
        public Tooltip Tooltip;
        public SPUPTestScriptGObj TestScript;

        /// <summary>
        /// The order matters. BuildUi reads Canvas, Machine, Limits, Reader and InputSwitcher,
        /// which BuildMachine sets. The shelf content that BuildMilling fills is created in
        /// BuildUi. EngineHost.Reset runs before any GameObject is made, so the new scene starts
        /// from a reset host.
        /// </summary>
        public static Scene Build() {
            EngineHost.Reset();
            var scene = new Scene();
            scene.BuildMachine();
            scene.BuildUi();
            scene.BuildMilling();
            scene.BuildSerial();
            return scene;
        }

        /// <summary>
        /// Declared as partial void so each builder can live in its own part of the partial class;
        /// a partial void declaration with no implementing body compiles away together with its
        /// call in Build.
        /// </summary>
        partial void BuildMachine();
        partial void BuildUi();
        partial void BuildMilling();
        partial void BuildSerial();

        /// <summary>
        /// A GameObject with the given components under parent (null: a root).
        /// </summary>
        public static GameObject Child(Transform parent, string name, params Type[] components) {
            // The GameObject constructor adds the listed components in order; a RectTransform in
            // the list takes the place of the plain Transform.
            var go = new GameObject(name, components);
            // With worldPositionStays false the new object keeps its local position, rotation and
            // scale as they are, so localPosition values set later are measured from the parent; a
            // null parent leaves it a root.
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// A UI element under parent: a RectTransform at anchoredPosition with the given size.
        /// </summary>
        public static GameObject UiChild(Transform parent, string name, Vector2 position, Vector2 size, params Type[] components) {
            // RectTransform goes first so the transform is already a RectTransform when it is cast
            // below; the caller's types follow in their own order, for example (Image, Button)
            // becomes (RectTransform, Image, Button).
            var all = new Type[components.Length + 1];
            all[0] = typeof(RectTransform);
            components.CopyTo(all, 1);
            var go = Child(parent, name, all);
            var rect = (RectTransform)go.transform;
            // The anchors keep their defaults, so position is an offset from them and sizeDelta
            // equals the full size only while both anchors coincide.
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return go;
        }

        /// <summary>
        /// Sets a serialized field, private ones too, as the inspector does.
        /// </summary>
        private static void SetField(object target, string field, object value) =>
            target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);

        /// <summary>
        /// A placeholder shape under parent, at a local position and scale.
        /// </summary>
        private static GameObject Art(Transform parent, PrimitiveType type, string name, Vector3 position, Vector3 scale) {
            // CreatePrimitive gives a mesh, a renderer and a collider at the engine's unit size,
            // so scale is the final size in parent space: a cube scaled 0.9 on x is 0.9 wide.
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            // The shape is parented before the local position and scale are set, so both are taken
            // relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            go.transform.localScale = scale;
            return go;
        }

        /// <summary>
        /// A text label under parent.
        /// </summary>
        private static TMP_Text Label(Transform parent, string name, Vector2 position, Vector2 size, float fontSize, string text = "") {
            // Label always adds a TextMeshProUGUI, which is why callers may cast the returned
            // TMP_Text back to that type.
            var label = UiChild(parent, name, position, size, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
            label.fontSize = fontSize;
            label.text = text;
            return label;
        }

        /// <summary>
        /// A button with a text label; with a header, a tooltip trigger too.
        /// </summary>
        private static Button UiButton(Transform parent, string name, Vector2 position, Vector2 size, string text,
            UnityAction onClick, string tooltipHeader = null, string tooltip = null) {
            var button = UiChild(parent, name, position, size, typeof(Image), typeof(Button)).GetComponent<Button>();
            // The label is centred and the same size as the button, and it ignores raycasts, so a
            // click over the text still lands on the button's Image.
            Label(button.transform, "Label", Vector2.zero, size, 16, text).raycastTarget = false;
            // A null onClick leaves the button without listeners, so the caller can add them once
            // the target component exists.
            if (onClick != null) button.onClick.AddListener(onClick);
            // Only the content text decides here: a header given without tooltip text adds no
            // trigger.
            if (tooltip != null) {
                var trigger = button.gameObject.AddComponent<TooltipTrigger>();
                trigger.header = tooltipHeader;
                trigger.content = tooltip;
            }
            return button;
        }

        /// <summary>
        /// A dropdown showing its choice in a caption label.
        /// </summary>
        private static TMP_Dropdown Dropdown(Transform parent, string name, Vector2 position, Vector2 size) {
            var dropdown = UiChild(parent, name, position, size, typeof(Image), typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
            // captionText is the label the dropdown writes its selected option into; it is centred
            // and fills the dropdown.
            dropdown.captionText = Label(dropdown.transform, "Label", Vector2.zero, size, 16);
            return dropdown;
        }

        /// <summary>
        /// The machine (limits in metres; the reference point at the machine origin, so reference
        /// and axis coordinates agree), its input object, the canvas and the event system.
        /// </summary>
        partial void BuildMachine() {
            // Both scripts share the root object, and LimitManager is linked to this
            // MachineController below.
            MachineRoot = Child(null, "Machine", typeof(MachineController), typeof(LimitManager));
            Machine = MachineRoot.GetComponent<MachineController>();
            Limits = MachineRoot.GetComponent<LimitManager>();
            Axis1 = Child(MachineRoot.transform, "Axis1").transform;
            // Each axis is a child of the one before. Moving Axis1 carries Axis2, Axis3 and the
            // Spindle, and moving Axis2 carries Axis3 and the Spindle.
            Axis2 = Child(Axis1, "Axis2").transform;
            Axis3 = Child(Axis2, "Axis3").transform;
            Spindle = Child(Axis3, "Spindle").transform;
            // The locator stays at local zero, the machine origin, and that is what makes
            // reference and axis coordinates agree.
            RefPoint = Child(MachineRoot.transform, "RefPointLocator").transform;
            // Each placeholder shape hangs under the axis it belongs to, so it moves with that
            // axis; the bed sits under the root and never moves. For example, the gantry is a cube
            // 0.9 wide sitting 0.15 above Axis1.
            Art(MachineRoot.transform, PrimitiveType.Cube, "Bed", new Vector3(0, -0.15f, 0), new Vector3(0.9f, 0.04f, 0.7f));
            Art(Axis1, PrimitiveType.Cube, "Gantry", new Vector3(0, 0.15f, 0), new Vector3(0.9f, 0.06f, 0.06f));
            Art(Axis2, PrimitiveType.Cube, "Carriage", new Vector3(0, 0.15f, -0.05f), new Vector3(0.1f, 0.12f, 0.04f));
            Art(Axis3, PrimitiveType.Cube, "Slide", new Vector3(0, 0.1f, -0.02f), new Vector3(0.08f, 0.2f, 0.02f));
            Art(Spindle, PrimitiveType.Cylinder, "Motor", new Vector3(0, 0.08f, 0), new Vector3(0.05f, 0.05f, 0.05f));

            // Travel per axis, given as min and max: axis 1 gets 0.6 m (from -0.3 to 0.3), axis 2
            // gets 0.8 m and axis 3 gets 0.2 m.
            Machine.axis_1_limits = new Vector2(-0.3f, 0.3f);
            Machine.axis_2_limits = new Vector2(-0.4f, 0.4f);
            Machine.axis_3_limits = new Vector2(-0.1f, 0.1f);
            Machine.maxSpeed = 0.5f;
            // The controller receives the GameObjects of the transforms built above, and the
            // locator as a Transform.
            Machine.axis_1_parent = Axis1.gameObject;
            Machine.axis_2_parent = Axis2.gameObject;
            Machine.axis_3_parent = Axis3.gameObject;
            Machine.axis_4_parent = Spindle.gameObject;
            Machine.refPointLocator = RefPoint;
            Limits.machineController = Machine;

            // All four input scripts share one GameObject. Three of them get the same machine
            // controller, while MachineInputSwitcher has no field set here.
            InputObject = Child(null, "MachineInput", typeof(SPUPReader), typeof(SPUPSimulation), typeof(SPUPKeyboardInput),
                typeof(MachineInputSwitcher));
            Reader = InputObject.GetComponent<SPUPReader>();
            Simulation = InputObject.GetComponent<SPUPSimulation>();
            KeyboardInput = InputObject.GetComponent<SPUPKeyboardInput>();
            InputSwitcher = InputObject.GetComponent<MachineInputSwitcher>();
            Reader.machineController = Machine;
            Simulation.machineController = Machine;
            KeyboardInput.machineController = Machine;

            // A root canvas covers the screen; the engine sizes it.
            Canvas = Child(null, "Canvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster)).GetComponent<Canvas>();
            // The GraphicRaycaster on the canvas and this EventSystem are what let pointer events
            // reach the UI controls.
            EventSystem = Child(null, "EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();
        }

        /// <summary>
        /// Every other script of the program: labels, null point, cameras, settings, status,
        /// tooltips and panels, wired to the machine as the scene's UI events are.
        /// </summary>
        partial void BuildUi() {
            // The UI roots become children of the canvas in the order of these calls: machine
            // panel, camera bar, settings, then shelf, status line, version and tooltip system.
            var canvas = Canvas.transform;
            BuildMachinePanel(canvas);
            BuildCameras(canvas);
            BuildSettings(canvas);

            // A shelf of three items a page; its content gets the router-bit buttons (BuildMilling).
            var shelf = UiChild(canvas, "ItemShelf", new Vector2(960, 60), new Vector2(420, 70), typeof(Image), typeof(ItemShelfHorizontal));
            Shelf = shelf.GetComponent<ItemShelfHorizontal>();
            // The viewport is 340 wide inside the 420-wide shelf. The 30-wide arrows at x -190 and
            // 190 span 175 to 205 on each side, inside the shelf's half width of 210.
            var viewport = UiChild(shelf.transform, "Viewport", Vector2.zero, new Vector2(340, 60));
            Shelf.content = (RectTransform)UiChild(viewport.transform, "Content", new Vector2(-120, 0), new Vector2(60, 60)).transform;
            Shelf.arrowLeftButton = UiButton(shelf.transform, "ArrowLeft", new Vector2(-190, 0), new Vector2(30, 60), "<", null);
            Shelf.arrowRightButton = UiButton(shelf.transform, "ArrowRight", new Vector2(190, 0), new Vector2(30, 60), ">", null);
            Shelf.scrollStep = 80;

            StatusLine = Label(canvas, "MachineStatus", new Vector2(960, 130), new Vector2(600, 30), 20);
            Status = StatusLine.gameObject.AddComponent<LocalizedStatusDisplay>();
            Status.statusLabel = StatusLine;
            // Each entry's key is both the key SetStatus is called with and its key in
            // StatusTable. Only firmware is marked as formatted, because it is the one set with an
            // argument, the version text.
            Status.statusEntries.Add(StatusEntry("firmware", true, new Color(0.7f, 0.85f, 1f)));
            Status.statusEntries.Add(StatusEntry("cnc_enabled", false, Color.green));
            Status.statusEntries.Add(StatusEntry("cnc_disabled", false, new Color(1f, 0.6f, 0f)));
            // A new event replaces whatever Reader's field held, so the listener added here is the
            // only one on it.
            var firmware = new UnityEvent<string>();
            firmware.AddListener(version => Status.SetStatus("firmware", version));
            // SetField looks up the name by reflection on Reader's own type, so a renamed field
            // makes GetField return null and the build throws here.
            SetField(Reader, "onFirmwareVersionReceived", firmware);
            var realCnc = new UnityEvent<bool>();
            // true gives cnc_enabled and false gives cnc_disabled; neither passes an argument.
            realCnc.AddListener(on => Status.SetStatus(on ? "cnc_enabled" : "cnc_disabled"));
            SetField(Reader, "onRealCncEnableChanged", realCnc);

            VersionLabel = Label(canvas, "VersionLabel", new Vector2(1860, 15), new Vector2(100, 20), 14);
            Version = VersionLabel.gameObject.AddComponent<AppVersionDisplay>();
            SetField(Version, "versionLabel", VersionLabel);

            // The test script gets a root object of its own and no fields set.
            TestScript = Child(null, "SPUPTestScript", typeof(SPUPTestScriptGObj)).GetComponent<SPUPTestScriptGObj>();

            // Drawn last, on top of everything; the tooltip itself takes no clicks.
            var tooltips = UiChild(canvas, "TooltipSystem", Vector2.zero, Vector2.zero, typeof(TooltipSystem));
            Tooltips = tooltips.GetComponent<TooltipSystem>();
            var tip = UiChild(tooltips.transform, "Tooltip", Vector2.zero, new Vector2(260, 70),
                typeof(Image), typeof(Tooltip), typeof(LayoutElement), typeof(VerticalLayoutGroup));
            // The tooltip and its texts ignore raycasts, so a tooltip under the pointer cannot
            // take hover or clicks from the control beneath it.
            tip.GetComponent<Image>().raycastTarget = false;
            Tooltip = tip.GetComponent<Tooltip>();
            Tooltip.rectTransform = (RectTransform)tip.transform;
            Tooltip.layoutElement = tip.GetComponent<LayoutElement>();
            Tooltip.verticalLayoutGroup = tip.GetComponent<VerticalLayoutGroup>();
            // Padding of 8 left and right leaves 260 - 16 = 244 for the texts, which is their
            // width. Vertically, 6 + 24 for the header + 4 of spacing + 30 for the content + 6 =
            // 70, the box's height.
            Tooltip.verticalLayoutGroup.padding = new RectOffset(8, 8, 6, 6);
            Tooltip.verticalLayoutGroup.spacing = 4;
            // The cast holds because Label always adds a TextMeshProUGUI.
            Tooltip.headerField = (TextMeshProUGUI)Label(tip.transform, "Header", new Vector2(0, 15), new Vector2(244, 24), 18);
            Tooltip.contentField = (TextMeshProUGUI)Label(tip.transform, "Content", new Vector2(0, -12), new Vector2(244, 30), 14);
            Tooltip.headerField.raycastTarget = false;
            Tooltip.contentField.raycastTarget = false;
        }

        private void BuildMachinePanel(Transform canvas) {
            // The panel is 360 by 200 and parents every control below; with default anchors, the
            // children's positions are offsets from the panel's centre.
            var panel = UiChild(canvas, "MachinePanel", new Vector2(190, 960), new Vector2(360, 200), typeof(Image), typeof(PanelToggleHide));
            var p = panel.transform;
            MachinePanel = panel.GetComponent<PanelToggleHide>();
            // A hide distance of 340 is 20 short of the panel's 360 width, the same as the hide
            // button's width.
            MachinePanel.hideDistance = 340;
            MachinePanel.toggleRightDirection = true;
            // Blank sprites carrying only a name serve as placeholder arrow art.
            MachinePanel.arrowLeft = new Sprite { name = "ArrowLeft" };
            MachinePanel.arrowRight = new Sprite { name = "ArrowRight" };
            // The hide button is 20 wide at x 190, so it spans 180 to 200, just right of the
            // panel's edge at 180. Its own Image is the arrow image the panel is given.
            MachinePanelButton = UiButton(p, "HideButton", new Vector2(190, 0), new Vector2(20, 60), "", MachinePanel.TogglePanel);
            MachinePanel.arrowImage = MachinePanelButton.GetComponent<Image>();

            CoordinatesLabel = Label(p, "CoordinatesLabel", new Vector2(-20, 70), new Vector2(300, 30), 24);
            // The coordinates script gets the machine, the limit manager and the red warning image
            // made next.
            Coordinates = CoordinatesLabel.gameObject.AddComponent<SerialDataValuesLabel>();
            Coordinates.machineController = Machine;
            Coordinates.limitManager = Limits;
            // A red 24 by 24 square at x 160, right of the coordinates text.
            WarningImage = UiChild(p, "LimitWarning", new Vector2(160, 70), new Vector2(24, 24), typeof(Image)).GetComponent<Image>();
            WarningImage.color = Color.red;
            Coordinates.warningImage = WarningImage;
            SpindleLabel = Label(p, "SpindleLabel", new Vector2(-20, 35), new Vector2(300, 30), 20);
            SpindleLabel.gameObject.AddComponent<MillRotValueLabel>().machineController = Machine;
            // The label shows 0.0 0.0 0.0 until its NullPointLabel script writes to it.
            NullPointLabel = Label(p, "NullPointLabel", new Vector2(-20, 5), new Vector2(300, 30), 20, "0.0 0.0 0.0");
            NullPointLabel.gameObject.AddComponent<NullPointLabel>().machineController = Machine;

            // The marker sits in machine coordinates: the spindle's position when the axes are at
            // the null point.
            var marker = Art(MachineRoot.transform, PrimitiveType.Cylinder, "NullPointIndicator", Vector3.zero, new Vector3(0.01f, 0.002f, 0.01f));
            NullPointIndicator = marker.AddComponent<NullPointIndicator>();
            NullPointIndicator.machineController = Machine;

            // The three buttons are 105 wide at x -120, -5 and 110, leaving a gap of 10 between
            // each; all four null-point buttons share the tooltip header Null point.
            SetNullPointButton = UiButton(p, "SetNullPointButton", new Vector2(-120, -35), new Vector2(105, 30), "Null",
                () => Machine.SetNullPoint(), "Null point", "Sets the null point to the current position.");
            NullPointFromRefButton = UiButton(p, "NullPointFromRefButton", new Vector2(-5, -35), new Vector2(105, 30), "From ref",
                Machine.SetNullPointFromRefPoint, "Null point", "Takes the null point from the reference point.");
            NullPointToRefButton = UiButton(p, "NullPointToRefButton", new Vector2(110, -35), new Vector2(105, 30), "To ref",
                Machine.SetNullPointToRefPoint, "Null point", "Moves to the reference point and makes it the null point.");
            ShowNullPointButton = UiButton(p, "ShowNullPointButton", new Vector2(-120, -75), new Vector2(105, 30), "Marker",
                NullPointIndicator.ToggleVisibility, "Null point", "Shows or hides the null point marker.");
            // No click action is passed here, because the listeners need the SwitchText made next
            // and are added after it.
            KeyboardButton = UiButton(p, "KeyboardButton", new Vector2(55, -75), new Vector2(215, 30), "Keyboard: off", null,
                "Keyboard", "Jogs the machine with the arrow keys and Page Up / Page Down.");
            // Find depends on UiButton naming the button's text child Label; the SwitchText goes
            // on that text object, and text1 matches the text the button starts with.
            KeyboardButtonText = KeyboardButton.transform.Find("Label").gameObject.AddComponent<SwitchText>();
            KeyboardButtonText.text1 = "Keyboard: off";
            KeyboardButtonText.text2 = "Keyboard: on";

            var hint = UiChild(canvas, "KeyboardHint", new Vector2(960, 1000), new Vector2(560, 40), typeof(Image), typeof(DestroySelf));
            Label(hint.transform, "HintText", new Vector2(-20, 0), new Vector2(500, 30), 18,
                "Keyboard: arrow keys move x and z, Page Up / Page Down move y.");
            KeyboardHint = hint.GetComponent<DestroySelf>();
            // The close button destroys the hint at once, with no delay.
            KeyboardHintCloseButton = UiButton(hint.transform, "CloseButton", new Vector2(260, 0), new Vector2(30, 30), "x", KeyboardHint.Destroy);
            // Listeners run in the order they were added: the input switches first, then the
            // button text flips, then the hint starts its delayed exit.
            KeyboardButton.onClick.AddListener(InputSwitcher.ToggleKeyboard);
            KeyboardButton.onClick.AddListener(KeyboardButtonText.SwitchTheText);
            // A listener whose target is gone is skipped, as the engine does.
            KeyboardButton.onClick.AddListener(() => { if (KeyboardHint) KeyboardHint.DestroyDelayed(); });

            var dialog = UiChild(canvas, "NullPointSetupDialog", new Vector2(190, 760), new Vector2(360, 120), typeof(Image), typeof(NullPointSetup));
            NullPointSetup = dialog.GetComponent<NullPointSetup>();
            Label(dialog.transform, "Text", new Vector2(0, 20), new Vector2(340, 60), 16,
                "Move the bit to the workpiece's corner, then set the null point there.");
            NullPointSetupSetButton = UiButton(dialog.transform, "SetButton", new Vector2(-60, -35), new Vector2(150, 30), "Set null point",
                () => Machine.SetNullPoint());
            // This runs after the SetNullPoint listener that UiButton added, so the null point is
            // already set when the dialog's last-step timeout starts.
            NullPointSetupSetButton.onClick.AddListener(NullPointSetup.timeOutLastStep);
            NullPointSetupCloseButton = UiButton(dialog.transform, "CloseButton", new Vector2(100, -35), new Vector2(90, 30), "Close",
                NullPointSetup.DestroyCanvas);
        }

        /// <summary>
        /// Three cameras, each under a base that orbits (the tool camera rides on axis 2), with a
        /// button, a highlight and a localized name.
        /// </summary>
        private void BuildCameras(Transform canvas) {
            var bar = UiChild(canvas, "CameraBar", new Vector2(200, 60), new Vector2(380, 90), typeof(Image), typeof(CameraManager));
            Cameras = bar.GetComponent<CameraManager>();
            CameraNameLabel = Label(bar.transform, "CameraNameLabel", new Vector2(0, 25), new Vector2(360, 30), 20);
            Cameras.cameraNameLabel = CameraNameLabel;
            // The manager holds the CameraHighlights list itself, not a copy, so the highlights
            // added in the loop below are the ones it sees.
            Cameras.buttonHighlights = CameraHighlights;
            var entries = new List<CameraEntry>();
            // For each camera: the key for the name table and button names, the parent of its
            // orbit base (null makes a root), the base's local pivot, the camera's offset from the
            // base and its downward pitch in degrees.
            var cams = new (string key, Transform parent, Vector3 pivot, Vector3 offset, float pitch)[] {
                ("front", null, new Vector3(0, -0.1f, 0), new Vector3(0, 0.35f, -1.1f), 20),
                ("top", null, new Vector3(0, -0.1f, 0), new Vector3(0, 1.2f, 0), 90),
                ("tool", Axis2, new Vector3(0, 0, 0), new Vector3(0.15f, 0.05f, -0.25f), 10),
            };
            for (var i = 0; i < cams.Length; i++) {
                var c = cams[i];
                // The orbit base goes under the given parent, so the tool camera follows axis 2
                // and, through it, axis 1.
                var orbitBase = Child(c.parent, "CameraBase_" + c.key, typeof(CameraOrbit));
                orbitBase.transform.localPosition = c.pivot;
                var locator = Child(orbitBase.transform, "CameraLocator");
                locator.transform.localPosition = c.offset;
                // A positive pitch about x tilts the view down. The front camera sits 1.1 back and
                // 0.35 up and looks 20 degrees down, close to the 17.7 degrees of atan(0.35 / 1.1)
                // that points at the pivot. The top camera, 1.2 above, turned 90 degrees, looks
                // straight down.
                locator.transform.localRotation = Quaternion.Euler(c.pitch, 0, 0);
                var camera = Child(locator.transform, "Camera_" + c.key, typeof(Camera)).GetComponent<Camera>();
                var orbit = orbitBase.GetComponent<CameraOrbit>();
                // Every orbit gets the same range, -20 to 80.
                orbit.minX = -20;
                orbit.maxX = 80;
                CameraOrbits.Add(orbit);
                CameraList.Add(camera);
                // Each entry points at the orbit base rather than the camera, and takes its name
                // from CameraTable under the same key.
                entries.Add(new CameraEntry { cameraBase = orbitBase.transform, localizedLabel = new LocalizedString(CameraTable, c.key) });

                // A fresh copy on each pass: the lambda below would otherwise capture the single
                // loop variable i, which is 3 once the loop ends. With the copy, button 2 calls
                // SwitchToCamera(1).
                var index = i;
                // x = -120 + 120 i places the buttons at -120, 0 and 120; at 110 wide they leave a
                // gap of 10.
                var button = UiButton(bar.transform, "CameraButton_" + c.key, new Vector2(-120 + 120 * i, -15), new Vector2(110, 36),
                    (i + 1).ToString(), () => Cameras.SwitchToCamera(index));
                CameraButtons.Add(button);
                // A strip 4 high at y -20, under a button 36 high, spans -22 to -18, just below
                // the button's bottom edge at -18.
                var highlight = UiChild(button.transform, "Highlight", new Vector2(0, -20), new Vector2(110, 4), typeof(Image));
                highlight.GetComponent<Image>().color = new Color(1f, 0.6f, 0f);
                CameraHighlights.Add(highlight);
            }
            // Set after the loop, so the manager's list holds all three entries in the same order
            // as the buttons.
            SetField(Cameras, "cameraList", entries);
        }

        /// <summary>
        /// The settings button opens a menu that any click outside it closes; the language and
        /// quality scripts sit on the always active parent, so they fill the dropdowns at start.
        /// </summary>
        private void BuildSettings(Transform canvas) {
            // A zero-size container: the two scripts on it stay active while the panel below is
            // switched off.
            var settings = UiChild(canvas, "Settings", new Vector2(1700, 900), new Vector2(0, 0),
                typeof(TMProLanguageDropdown), typeof(URPQualitySwitcher));
            Language = settings.GetComponent<TMProLanguageDropdown>();
            Quality = settings.GetComponent<URPQualitySwitcher>();
            SettingsPanel = UiChild(settings.transform, "SettingsPanel", new Vector2(0, -20), new Vector2(400, 140),
                typeof(Image), typeof(ToggleSetActive), typeof(CloseMenuOnClickOutside));
            SettingsToggle = SettingsPanel.GetComponent<ToggleSetActive>();
            SettingsToggle.isActiveOnLaunch = false;
            // The settings button sits at x 180, y 80 from the container, above the panel, and
            // switches the panel through ToggleSetActive.
            SettingsButton = UiButton(settings.transform, "SettingsButton", new Vector2(180, 80), new Vector2(40, 40), "=",
                SettingsToggle.Toggle, "Settings", "Language, quality and the web site.");
            SettingsClose = SettingsPanel.GetComponent<CloseMenuOnClickOutside>();
            SettingsClose.uiCanvas = Canvas;
            // The closer gets the canvas, the panel's rect and the rect of the button that opens
            // it.
            SettingsClose.panelRectTransform = (RectTransform)SettingsPanel.transform;
            SettingsClose.openerButtonRectTransform = (RectTransform)SettingsButton.transform;
            // A new event replaces any the component held, and closing deactivates the panel
            // directly rather than through SettingsToggle.
            SettingsClose.onCloseMenu = new UnityEvent();
            SettingsClose.onCloseMenu.AddListener(() => SettingsPanel.SetActive(false));

            var panel = SettingsPanel.transform;
            Label(panel, "LanguageTitle", new Vector2(-120, 45), new Vector2(140, 30), 16, "Language");
            LanguageDropdown = Dropdown(panel, "LanguageDropdown", new Vector2(70, 45), new Vector2(220, 30));
            SetField(Language, "languageDropdown", LanguageDropdown);
            Label(panel, "QualityTitle", new Vector2(-120, 5), new Vector2(140, 30), 16, "Quality");
            QualityDropdown = Dropdown(panel, "QualityDropdown", new Vector2(70, 5), new Vector2(220, 30));
            Quality.qualityDropdown = QualityDropdown;
            // No click action is passed here, because OpenUrl can only be added to the button's
            // object once the button exists.
            WebsiteButton = UiButton(panel, "WebsiteButton", new Vector2(0, -40), new Vector2(200, 30), "Web site", null);
            Website = WebsiteButton.gameObject.AddComponent<OpenUrl>();
            SetField(Website, "url", "https://example.com/cnc-twin");
            WebsiteButton.onClick.AddListener(Website.ApplicationOpenURL);
            // The panel is deactivated only after every child is built and wired.
            SettingsPanel.SetActive(false);
        }

        /// <summary>
        /// The status key doubles as the table key, so every key passed in must exist in
        /// StatusTable.
        /// </summary>
        private static StatusEntry StatusEntry(string key, bool formatted, Color color) => new() {
            statusKey = key,
            localizedString = new LocalizedString(StatusTable, key),
            supportsFormatting = formatted,
            textColor = color,
        };
    }
}
