/*
 * Shows serial port state as localized text. Each port event is posted to unityThread, where
 * UpdateStatusText points the LocalizeStringEvent at the matching USBStatusStringTable entry and
 * sets the label color. RefreshString then makes the localization system raise OnUpdateString, and
 * that listener copies the resolved text into the label and the tooltip. Either target may be
 * missing; with neither, updates are skipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

[RequireComponent(typeof(UnityEngine.Localization.Components.LocalizeStringEvent))]
public class SPUPConnectionStatusText : SPUPSerialPortListener
{
    [SerializeField]
    TMP_Text statusLabel;

    [SerializeField]
    TooltipTrigger tooltipTrigger;

    LocalizeStringEvent localizeStringEvent;

    void Start()
    {
        localizeStringEvent = GetComponent<LocalizeStringEvent>();
        // This listener is the only place text reaches the label or tooltip; OnDestroy removes the
        // same listener.
        localizeStringEvent.OnUpdateString.AddListener(OnStringChanged);
        if (!statusLabel && !tooltipTrigger)
            Debug.LogWarning($"{nameof(SPUPConnectionStatusText)} found neither {nameof(TMP_Text)} nor {nameof(TooltipTrigger)}.", this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // The null check covers destruction before Start assigned the component.
        if (localizeStringEvent != null)
            localizeStringEvent.OnUpdateString.RemoveListener(OnStringChanged);
    }

    /// <summary>
    /// A null or unrecognised event selects the "unknown" entry with red text. OPENED is green,
    /// CLOSED is white, and both error events are red.
    /// </summary>
    public void UpdateStatusText(string eventType = null)
    {
        if(statusLabel == null && tooltipTrigger == null)
            return;

        switch (eventType)
        {
            case "OPENED":
                localizeStringEvent.StringReference.SetReference("USBStatusStringTable", "connected");
                if (statusLabel) statusLabel.color = Color.green;
                break;
            case "CLOSED":
                localizeStringEvent.StringReference.SetReference("USBStatusStringTable", "disconnected");
                if (statusLabel) statusLabel.color = Color.white;
                break;
            case "OPEN_ERROR":
                localizeStringEvent.StringReference.SetReference("USBStatusStringTable", "connection_failed");
                if (statusLabel) statusLabel.color = Color.red;
                break;
            case "DISCONNECT_ERROR":
                localizeStringEvent.StringReference.SetReference("USBStatusStringTable", "disconnect_error");
                if (statusLabel) statusLabel.color = Color.red;
                break;
            default:
                localizeStringEvent.StringReference.SetReference("USBStatusStringTable", "unknown");
                if (statusLabel) statusLabel.color = Color.red;
                break;
        }

        // This requests the lookup that ends in OnStringChanged; the visible text is set there,
        // not here.
        localizeStringEvent.StringReference.RefreshString();
    }

    private void OnStringChanged(string s)
    {
        if (statusLabel != null)
            statusLabel.text = s;
        if (tooltipTrigger != null)
            tooltipTrigger.content = s;
    }

    protected override void OnSerialPortEvent(SerialPortUtility.SerialPortUtilityPro p, string eventType)
    {
        unityThread.Post(
            _ =>
            {
                UpdateStatusText(eventType);
            }
            , null);

    }
}
