/*
 * Colors the attached Image by serial port state. OPENED uses colorOpen; CLOSED and both error
 * events use colorClosed; any other event uses colorDefault.
 */
using UnityEngine;
using UnityEngine.UI;

public class SPUPConnectionStatusImage : SPUPSerialPortListener
{
    [SerializeField] Color colorOpen = new Color32(102, 217, 64, 255);
    [SerializeField] Color colorClosed = new Color32(229, 53, 42, 255);
    [SerializeField] Color colorDefault = new Color32(217, 203, 64, 255);
    private Image statusImage;

    void Start()
    {
        statusImage = GetComponent<Image>();
        if (!statusImage)
            Debug.LogWarning("Image not found on this GameObject.", this);
    }

    protected override void OnSerialPortEvent(SerialPortUtility.SerialPortUtilityPro p, string eventType)
    {
        // The color change goes through unityThread.Post rather than running inside the event
        // callback. The null check inside it also covers events that arrive before Start has
        // looked up the Image, or when no Image exists.
        unityThread.Post(_ =>
        {
            if (statusImage == null)
                return;

            switch (eventType)
            {
                case "OPENED":
                    statusImage.color = colorOpen;
                    break;
                case "CLOSED":
                    statusImage.color = colorClosed;
                    break;
                case "OPEN_ERROR":
                    statusImage.color = colorClosed;
                    break;
                case "DISCONNECT_ERROR":
                    statusImage.color = colorClosed;
                    break;
                default:
                    statusImage.color = colorDefault;
                    break;
            }
        }, null);
    }
}
