using System.Threading;
using UnityEngine;
using UnityEngine.Events;
using SerialPortUtility;



/// <summary>
/// Base for components that use the port created by SPUPDeviceSelector. A new port replaces the old
/// one, and the old listener is removed.
/// </summary>
public abstract class SPUPSerialPortListener : MonoBehaviour
{

    protected SerialPortUtilityPro port;
    public static SynchronizationContext unityThread; //all files that inherit this class can now update the ui context to the unity main thread context.

    private void Awake()
    {
        // Awake runs on the main thread, so this captures Unity's context. Each subclass instance
        // overwrites the same static.
        unityThread = SynchronizationContext.Current; // setting unity main thread context
        SPUPDeviceSelector.OnSerialPortCreated += HandlePortCreated;
    }

    /// <summary>
    /// Leaves the static event and the port, so neither calls a destroyed listener.
    /// </summary>
    protected virtual void OnDestroy()
    {
        SPUPDeviceSelector.OnSerialPortCreated -= HandlePortCreated;
        if (port != null)
        {
            port.SystemEventObject.RemoveListener(OnSerialPortEvent);
        }
    }

    private void HandlePortCreated(SerialPortUtilityPro createdPort)
    {
        if (port != null)
        {
            port.SystemEventObject.RemoveListener(OnSerialPortEvent);
        }

        port = createdPort;
        port.SystemEventObject.AddListener(OnSerialPortEvent);
        OnPortReady(createdPort);
    }

    protected virtual void OnPortReady(SerialPortUtilityPro createdPort)
    {
    }

    protected abstract void OnSerialPortEvent(SerialPortUtilityPro p, string eventType);
}
