using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Visualization;

namespace Example {
    public sealed partial class Scene {
        // Milling: the workpiece on the bed, the router bits on the spindle with the head that
        // carves with the current one, its particles, the tools, the create-workpiece dialog and the
        // statistics overlay.
        public Workpiece Workpiece;
        public TMP_Text VolumeText;
        /// <summary>Holds MillingHead and DrawHeadCylinders, below the bit locator on the spindle.</summary>
        public MillingHead MillingHead;
        public Transform RouterBitLocator;
        public Slider RouterBitHeightSlider;
        /// <summary>Holds MillingParticleManager, at the bit's tip.</summary>
        public ParticleSystem Particles;
        public ToolsManager Tools;
        public UIManager Ui;
        public Button CreateWorkpieceButton, ResetWorkpieceButton;
        public readonly List<Button> RouterBitButtons = new();
        /// <summary>The dialog prefab: under an inactive root, so out of the scene until UIManager instantiates it.</summary>
        public Canvas CreateWorkpiecePrefab;
        public WorkpieceStatsOverlay Overlay;
        /// <summary>How far the bit's tip stands above the workpiece's top at target 0, in mm.</summary>
        public float HeadAboveWorkpieceMm = 50f;

        partial void BuildMilling() {
            var materials = new List<Material> {
                new() { name = "Wood", color = new Color(0.8f, 0.6f, 0.4f) },
                new() { name = "Aluminium", color = new Color(0.8f, 0.8f, 0.85f) },
            };
            // Prefabs and templates hang under an inactive root: out of the scene, not woken.
            var prefabs = Child(null, "Prefabs").transform;
            prefabs.gameObject.SetActive(false);

            Workpiece = Child(MachineRoot.transform, "Workpiece", typeof(Workpiece)).GetComponent<Workpiece>();
            Workpiece.dimensionsMm = new Vector3Int(100, 20, 100);
            Workpiece.resolutionMm = 1f;
            Workpiece.combineVertices = true;
            // The boxes of the uncut chunks are drawn instanced from the cube's mesh, not the cube.
            Workpiece.cube = Art(Workpiece.transform, PrimitiveType.Cube, "Cube", Vector3.zero, Vector3.one);
            Workpiece.cube.GetComponent<MeshRenderer>().sharedMaterial = materials[0];
            Workpiece.cube.GetComponent<MeshRenderer>().enabled = false;
            VolumeText = Label(Canvas.transform, "VolumeText", new Vector2(1760, 740), new Vector2(300, 90), 18);
            Workpiece.volumeText = VolumeText;

            // The slider moves the locator's local y, so the locator rests at the spindle's origin.
            RouterBitLocator = Child(Spindle, "RouterBitLocator").transform;
            var head = Child(RouterBitLocator, "MillingHead", typeof(DrawHeadCylinders), typeof(MillingHead));
            head.transform.localPosition = new Vector3(0f, -0.05f, 0f);
            // The primitive is 1 across and 2 high; each bit is centred on the head. The first two
            // are the bits milled with; the rest are placeholders that fill the shelf.
            var bits = new List<GameObject>();
            foreach (var (d, l) in new[] { (3, 15), (6, 20), (1, 10), (2, 12), (4, 15), (8, 25), (10, 30) })
                bits.Add(Art(head.transform, PrimitiveType.Cylinder, $"RouterBit{d}x{l}", Vector3.zero, new Vector3(d, l / 2f, d) / 1000f));
            MillingHead = head.GetComponent<MillingHead>();
            MillingHead.inputMesh = bits[1];
            MillingHead.resolutionMm = Workpiece.resolutionMm;
            MillingHead.workpieceTransform = Workpiece.transform;
            Workpiece.millingHead = MillingHead;
            // Drawn scaled by radius across and by height up from its base: made radius 1 and 1 high
            // from the origin up.
            head.GetComponent<DrawHeadCylinders>().cylinder =
                Art(prefabs, PrimitiveType.Cylinder, "HeadCylinder", new Vector3(0f, 0.5f, 0f), new Vector3(2f, 0.5f, 2f));

            var particles = Child(head.transform, "MillingParticles", typeof(ParticleSystem), typeof(MillingParticleManager));
            particles.transform.localPosition = new Vector3(0f, -0.01f, 0f);
            particles.GetComponent<MillingParticleManager>().workpiece = Workpiece;
            Particles = particles.GetComponent<ParticleSystem>();

            // The axes stand at target 0 now. The workpiece's origin is its corner; the centre of its
            // top lies HeadAboveWorkpieceMm below the 20 mm bit's tip.
            var size = Workpiece.dimensionsMm;
            var top = head.transform.position - Vector3.up * (0.01f + HeadAboveWorkpieceMm / 1000f);
            Workpiece.transform.position = top - new Vector3(size.x / 2f, size.y, size.z / 2f) / 1000f;

            var panel = UiChild(Canvas.transform, "ToolsPanel", new Vector2(1760, 600), new Vector2(300, 160), typeof(Image)).transform;
            RouterBitHeightSlider = UiChild(panel, "RouterBitHeightSlider", new Vector2(0f, 55f), new Vector2(260, 20), typeof(Slider))
                .GetComponent<Slider>();
            // The middle of the slider is the locator's rest height.
            RouterBitHeightSlider.value = 0.5f;
            var tools = Child(null, "ToolsManager", typeof(ToolsManager));
            tools.tag = "ToolsManager";
            Tools = tools.GetComponent<ToolsManager>();
            Tools.workpiece = Workpiece;
            Tools.workpieceMaterials = materials;
            Tools.millingHead = MillingHead;
            Tools.routerBitList = bits;
            Tools.routerBitLocator = RouterBitLocator;
            Tools.routerBitLengthMm = 20f;
            Tools.routerBitHeightSlider = RouterBitHeightSlider;
            for (var i = 0; i < bits.Count; i++) {
                var index = i;
                RouterBitButtons.Add(UiButton(Shelf.content, "RouterBitButton" + i, new Vector2(80 * i, 0), new Vector2(70, 60),
                    bits[i].name.Substring("RouterBit".Length) + " mm", () => Tools.SwitchToRouterBit(index)));
            }
            ResetWorkpieceButton = UiButton(panel, "ResetWorkpieceButton", new Vector2(-70, -30), new Vector2(130, 30), "Reset",
                Tools.ResetCurWorkpiece, "Workpiece", "Rebuilds the workpiece uncut.");

            Ui = UiChild(Canvas.transform, "UIManager", new Vector2(960, 540), new Vector2(0, 0), typeof(UIManager)).GetComponent<UIManager>();
            CreateWorkpieceButton = UiButton(panel, "CreateWorkpieceButton", new Vector2(70, -30), new Vector2(130, 30), "New...",
                Ui.createCreateWorkpieceUI, "Workpiece", "Makes a workpiece of another size or material.");
            BuildCreateWorkpiecePrefab(prefabs, materials);
            Ui.createWorkpieceCanvas = CreateWorkpiecePrefab;

            Overlay = Child(null, "WorkpieceStats", typeof(WorkpieceStatsOverlay)).GetComponent<WorkpieceStatsOverlay>();
            Overlay.workpiece = Workpiece;
        }

        /// <summary>
        /// The create-workpiece dialog: width, depth and height fields of three digits, the material
        /// and the Create button, which also closes the dialog.
        /// </summary>
        private void BuildCreateWorkpiecePrefab(Transform prefabs, List<Material> materials) {
            var dialog = UiChild(prefabs, "CreateWorkpieceCanvas", Vector2.zero, Vector2.zero,
                typeof(Canvas), typeof(GraphicRaycaster), typeof(CreateWorkpieceCanvas), typeof(DestroySelf));
            dialog.tag = "SubCanvas";
            var panel = UiChild(dialog.transform, "CreateWorkpiecePanel", Vector2.zero, new Vector2(360, 260), typeof(Image)).transform;
            Label(panel, "Title", new Vector2(0, 105), new Vector2(340, 30), 20, "New workpiece (mm)");
            var content = UiChild(panel, "Content", Vector2.zero, new Vector2(340, 200)).transform;
            var form = dialog.GetComponent<CreateWorkpieceCanvas>();
            form.dimensionWidth = DimensionField(content, "Width", 70);
            form.dimensionDepth = DimensionField(content, "Depth", 35);
            form.dimensionHeight = DimensionField(content, "Height", 0);
            Label(content, "MaterialTitle", new Vector2(-90, -35), new Vector2(140, 30), 16, "Material");
            form.materialDropdown = Dropdown(content, "MaterialDropdown", new Vector2(70, -35), new Vector2(180, 30));
            form.materialDropdown.AddOptions(materials.ConvertAll(m => new TMP_Dropdown.OptionData(m.name)));
            UiButton(content, "CreateButton", new Vector2(0, -80), new Vector2(160, 34), "Create", dialog.GetComponent<DestroySelf>().Destroy);
            CreateWorkpiecePrefab = dialog.GetComponent<Canvas>();
        }

        private static TMP_InputField DimensionField(Transform content, string name, float y) {
            Label(content, name + "Title", new Vector2(-90, y), new Vector2(140, 30), 16, name);
            return UiChild(content, name, new Vector2(70, y), new Vector2(180, 30),
                typeof(Image), typeof(TMP_InputField), typeof(TMPInputFieldRestriction)).GetComponent<TMP_InputField>();
        }
    }
}
