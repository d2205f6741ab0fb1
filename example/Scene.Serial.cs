/*
 * Builds the serial-link part of the scene and keeps its pieces in public fields. One root object
 * carries the device selector, writer and startup protocol. The selector reads through the scene's
 * Reader, and the startup protocol and the limit switches are both handed that same writer, so
 * both send through one link. A USB panel holds the device dropdown, whose change asks the
 * selector to connect, and the status lamp and label, which share one tooltip. A limit-switch
 * panel holds the switch component and its indicator images.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example {
    public sealed partial class Scene {
        // The serial link.
        /// <summary>Holds SPUPDeviceSelector, SPUPWriter and SPUPConnectionStartupProtocol.</summary>
        public GameObject SerialObject;
        public SPUPDeviceSelector DeviceSelector;
        public TMP_Dropdown DeviceDropdown;
        public SPUPWriter Writer;
        public SPUPConnectionStartupProtocol StartupProtocol;
        /// <summary>The lamp: SPUPConnectionStatusImage on it, and the tooltip with the status text.</summary>
        public Image StatusImage;
        public TooltipTrigger StatusTooltip;
        /// <summary>The label: SPUPConnectionStatusText with its LocalizeStringEvent on it.</summary>
        public TMP_Text StatusLabel;
        public SPUPConnectionStatusText StatusText;
        public LimitSwitchTriggers LimitSwitches;
        public GameObject LimitIndicator;
        public Transform GroundLimitIndicator, LeftLimitIndicator, RightLimitIndicator;

        /// <summary>
        /// The serial objects: the selector (its port is made at Start, on an object of its own), the
        /// listeners of that port, the device dropdown, the status lamp and text (top right), and the
        /// limit switches that reach the device with their indicators.
        /// </summary>
        partial void BuildSerial() {
            // All three components sit on one object and are created together, so the writer
            // exists before it is passed on below.
            SerialObject = Child(null, "SerialPortUtilityPro", typeof(SPUPDeviceSelector), typeof(SPUPWriter),
                typeof(SPUPConnectionStartupProtocol));
            DeviceSelector = SerialObject.GetComponent<SPUPDeviceSelector>();
            Writer = SerialObject.GetComponent<SPUPWriter>();
            StartupProtocol = SerialObject.GetComponent<SPUPConnectionStartupProtocol>();
            // The selector is given the scene's Reader, while the startup protocol and the status
            // text get their fields set by name through SetField.
            DeviceSelector.spupReader = Reader;
            SetField(StartupProtocol, "writer", Writer);
            // The startup commands go in as an array, here of a single command.
            SetField(StartupProtocol, "startupCommands", new[] { "#8,1" });

            var usb = UiChild(Canvas.transform, "USB", new Vector2(1680, 1040), new Vector2(440, 60)).transform;
            DeviceDropdown = Dropdown(usb, "DeviceDropdown", new Vector2(40, 10), new Vector2(320, 30));
            DeviceSelector.tmpDropdown = DeviceDropdown;
            // The chosen index is discarded: any change of selection just asks the selector to try
            // connecting again.
            DeviceDropdown.onValueChanged.AddListener(_ => DeviceSelector.TryConnectSpupComponent());

            var lamp = UiChild(usb, "StatusImage", new Vector2(-160, 10), new Vector2(24, 24),
                typeof(Image), typeof(SPUPConnectionStatusImage), typeof(TooltipTrigger));
            StatusImage = lamp.GetComponent<Image>();
            StatusTooltip = lamp.GetComponent<TooltipTrigger>();
            StatusLabel = Label(usb, "StatusText", new Vector2(40, -20), new Vector2(320, 24), 18);
            // Added to the label's own object, so the status text and the label share one
            // GameObject; the tooltip it is given below sits on the lamp instead.
            StatusText = StatusLabel.gameObject.AddComponent<SPUPConnectionStatusText>();
            SetField(StatusText, "statusLabel", StatusLabel);
            SetField(StatusText, "tooltipTrigger", StatusTooltip);

            var limits = UiChild(Canvas.transform, "LimitSwitches", new Vector2(960, 180), new Vector2(200, 60),
                typeof(LimitSwitchTriggers)).transform;
            LimitIndicator = UiChild(limits, "LimitIndicator", new Vector2(0, 20), new Vector2(200, 20), typeof(Image));
            LeftLimitIndicator = UiChild(limits, "LeftLimit", new Vector2(-60, -10), new Vector2(40, 20), typeof(Image)).transform;
            GroundLimitIndicator = UiChild(limits, "GroundLimit", new Vector2(0, -10), new Vector2(40, 20), typeof(Image)).transform;
            RightLimitIndicator = UiChild(limits, "RightLimit", new Vector2(60, -10), new Vector2(40, 20), typeof(Image)).transform;
            LimitSwitches = limits.GetComponent<LimitSwitchTriggers>();
            // Gets the same writer as the startup protocol, so the switches send on the one serial
            // link.
            LimitSwitches.writer = Writer;
            LimitSwitches.limitManager = Limits;
            // The bar and the three small images are plain Images here; the switch component
            // receives them as its indicators.
            LimitSwitches.limitIndicator = LimitIndicator;
            LimitSwitches.LeftLimitIndicator = LeftLimitIndicator;
            LimitSwitches.GroundLimitIndicator = GroundLimitIndicator;
            LimitSwitches.RightLimitIndicator = RightLimitIndicator;
        }
    }
}
