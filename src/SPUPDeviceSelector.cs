/*
 * Keeps a dropdown of attached serial devices in step with the system and opens the serial port on
 * the chosen one. Start creates one SerialPortUtilityPro component on a new GameObject, wires its
 * line reads to spupReader and announces it through OnSerialPortCreated, then a coroutine polls
 * the device list. Each poll builds a key per device and rebuilds the dropdown only when the key
 * set changes. A rebuild keeps the previous selection by key, then selects a device whose serial
 * number matches AutoConnectSerial. Dropdown index 0 is a placeholder, so index n maps to
 * connectedDevices[n - 1].
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using TMPro;

using SerialPortUtility;

using static SerialPortUtility.SerialPortUtilityPro;

using System.Linq;
using System.Collections;

public class SPUPDeviceSelector : MonoBehaviour
{
    /// <summary>
    /// Text of dropdown entry 0, which stands for no device chosen.
    /// </summary>
    private const string PlaceholderOption = "...";
    private const string AutoConnectSerial = "DORTAREX-CNC";

    public int baudrate = 256000;
    public SerialPortUtility.SerialPortUtilityPro.OpenSystem openMode = OpenSystem.USB;
    public SerialPortUtility.SerialPortUtilityPro.MethodSystem openMethod = MethodSystem.LineFeedDataToString;
    /// <summary>
    /// Seconds between polls after the first one.
    /// </summary>
    public float deviceRefreshIntervalSeconds = 0.75f;

    public SPUPReader spupReader;
    private GameObject spupGameObject;

    /// <summary>
    /// Devices in dropdown order, shifted by one for the placeholder; replaced together with
    /// lastDeviceKeys on each rebuild.
    /// </summary>
    private readonly List<SerialPortUtilityPro.DeviceInfo> connectedDevices = new List<SerialPortUtilityPro.DeviceInfo>();
    /// <summary>
    /// Keys of the last listed devices, used both to detect changes between polls and to check a
    /// selection before connecting.
    /// </summary>
    private HashSet<string> lastDeviceKeys = new HashSet<string>();

    private SerialPortUtility.SerialPortUtilityPro serialPort;
    private Coroutine deviceRefreshCoroutine;

    public TMP_Dropdown tmpDropdown;

    /// <summary>
    /// Reports "Port not ready yet!" before Start has created the port, and "NONE" while no device
    /// name is set.
    /// </summary>
    public string CurrentSerialPortName
    {
        get
        {
            if (serialPort == null)
            {
                return "Port not ready yet!";
            }

            if (string.IsNullOrEmpty(serialPort.DeviceName))
            {
                return "NONE";
            }
            else
            {
                return serialPort.DeviceName;
            }
        }
    }

    /// <summary>
    /// Raised once per created port, before this class adds its own system event listener, so
    /// subscribers can hook into the new port.
    /// </summary>
    public static event System.Action<SerialPortUtility.SerialPortUtilityPro> OnSerialPortCreated;

    void Start()
    {
        spupGameObject = new GameObject("SerialPortUtilityProObject");
        CreateSerialPort();
        // The first device scan waits one second after start, later ones every deviceRefreshIntervalSeconds.
        deviceRefreshCoroutine = StartCoroutine(StartDelayed());
    }

    private IEnumerator StartDelayed()
    {
        yield return new WaitForSeconds(1);
        RefreshDevicesAndDropdown(forceRebuild: true);
        while (true)
        {
            yield return new WaitForSeconds(deviceRefreshIntervalSeconds);
            RefreshDevicesAndDropdown();
        }
    }

    private void CreateSerialPort()
    {
        // IsAutoOpen is off, so the port opens only from TryConnectSpupComponent after a device
        // has been configured.
        serialPort = spupGameObject.AddComponent<SerialPortUtilityPro>();
        serialPort.IsAutoOpen = false;
        serialPort.SetDebugConsoleMonitorView(false);
        serialPort.OpenMethod = openMode;
        serialPort.BaudRate = baudrate;
        serialPort.ReadProtocol = openMethod;
        serialPort.RecvDiscardNull = true;
        if (openMethod == MethodSystem.LineFeedDataToString)
        {
            // spupReader must be assigned before Start, since its ReadCompleteString is bound here
            // as the line handler.
            serialPort.ReadCompleteEventObject.AddListener(spupReader.ReadCompleteString);
        }
        else
        {
            Debug.LogError("Machine can only listen to LineFeedDataToString.");
        }
        OnSerialPortCreated?.Invoke(serialPort);
        serialPort.SystemEventObject.AddListener(OnSerialPortEvent);
    }

    /// <summary>
    /// Close failures are logged and do not stop teardown. The field is nulled, so the second call,
    /// from OnApplicationQuit and then OnDestroy, does nothing.
    /// </summary>
    private void DestroySerialPort()
    {
        if (serialPort != null)
        {
            try
            {
                serialPort.Close();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"Exception while closing serial port: {ex}");
            }

            serialPort.SystemEventObject.RemoveListener(OnSerialPortEvent);
            serialPort.ReadCompleteEventObject.RemoveListener(spupReader.ReadCompleteString);

            Destroy(serialPort);
            serialPort = null;
        }
    }

    private List<SerialPortUtilityPro.DeviceInfo> GetConnectedDevicesSnapshot()
    {
        List<SerialPortUtilityPro.DeviceInfo> devices = new List<SerialPortUtilityPro.DeviceInfo>();

        SerialPortUtilityPro.DeviceInfo[] connected = SerialPortUtilityPro.GetConnectedDeviceList(openMode);

        // A null device list from the library is treated as no devices.
        if (connected == null)
        {
            return devices;
        }

        foreach (SerialPortUtilityPro.DeviceInfo d in connected)
        {
            devices.Add(d);
        }

        return devices;
    }

    /// <summary>
    /// forceRebuild makes the first scan fill the dropdown even when no devices are found, because
    /// an empty fresh set would equal the empty initial lastDeviceKeys.
    /// </summary>
    public void RefreshDevicesAndDropdown(bool forceRebuild = false)
    {
        List<SerialPortUtilityPro.DeviceInfo> freshDevices = GetConnectedDevicesSnapshot();
        HashSet<string> freshKeys = new HashSet<string>();
        for (int i = 0; i < freshDevices.Count; i++)
        {
            freshKeys.Add(BuildDeviceKey(freshDevices[i]));
        }

        // SetEquals ignores order, so a device list that only changes order keeps the current
        // dropdown.
        if (!forceRebuild && freshKeys.SetEquals(lastDeviceKeys))
        {
            return;
        }

        // An open dropdown list is hidden during the rebuild and shown again afterwards, so it
        // displays the new options.
        bool wasExpanded = tmpDropdown != null && tmpDropdown.IsExpanded;
        if (wasExpanded)
        {
            tmpDropdown.Hide();
        }

        // Read before connectedDevices is replaced, because the current dropdown index still
        // refers to the old list.
        string previousSelectionKey = GetCurrentSelectionKey();

        connectedDevices.Clear();
        connectedDevices.AddRange(freshDevices);
        lastDeviceKeys = freshKeys;

        List<string> options = new List<string> { PlaceholderOption };
        for (int i = 0; i < connectedDevices.Count; i++)
        {
            options.Add(GetCustomDeviceName(connectedDevices[i]));
        }

        UpdateDropdownOptions(options);

        int refreshedValue = GetDropdownIndexForDeviceKey(previousSelectionKey);
        // SetValueWithoutNotify restores the selection without raising the dropdown's change
        // event. A device that is no longer present falls back to the placeholder.
        tmpDropdown.SetValueWithoutNotify(refreshedValue);
        tmpDropdown.RefreshShownValue();

        // Runs on every rebuild, so a matching device is selected and reopened whenever the device
        // set changes.
        AutoConnect();

        if (wasExpanded)
        {
            tmpDropdown.Show();
        }
    }

    /// <summary>
    /// Example: vendor 10, product 20, serial null and port "COM3" give "10|20||COM3". The port
    /// name is part of the key, so the same device on another port counts as a change.
    /// </summary>
    private string BuildDeviceKey(SerialPortUtilityPro.DeviceInfo d)
    {
        string vendorString = d.Vendor.ToString();
        string productString = d.Product.ToString();
        string serialString = d.SerialNumber ?? string.Empty;
        string portString = d.PortName ?? string.Empty;
        return vendorString + "|" + productString + "|" + serialString + "|" + portString;
    }

    private string GetCurrentSelectionKey()
    {
        int current = tmpDropdown.value;
        if (!IsValidDeviceDropdownIndex(current))
        {
            return string.Empty;
        }

        // Dropdown index 1 is the first device, hence the minus one.
        return BuildDeviceKey(connectedDevices[current - 1]);
    }

    /// <summary>
    /// Returns the dropdown index of the device with this key, or 0 for an empty key or no match.
    /// </summary>
    private int GetDropdownIndexForDeviceKey(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return 0;
        }

        for (int i = 0; i < connectedDevices.Count; i++)
        {
            if (BuildDeviceKey(connectedDevices[i]) == key)
            {
                return i + 1;
            }
        }

        return 0;
    }

    private bool IsValidDeviceDropdownIndex(int dropdownIndex)
    {
        // True for 1 through Count, so the placeholder and indexes past the list are refused.
        return dropdownIndex > 0 && dropdownIndex <= connectedDevices.Count;
    }

    private void AutoConnect()
    {
        if (connectedDevices.Count == 0)
        {
            return;
        }

        for (int i = 0; i < connectedDevices.Count; i++)
        {
            // The first device with a matching serial number wins, and the search stops there.
            if (connectedDevices[i].SerialNumber == AutoConnectSerial)
            {
                // Dropdown index 0 is placeholder, device entries start at index 1.
                tmpDropdown.SetValueWithoutNotify(i + 1);
                tmpDropdown.RefreshShownValue();
                TryConnectSpupComponent();
                return;
            }
        }
    }

    /// <summary>
    /// Example: a blank serial number and port "COM3" give "Serial: NONE, COM3".
    /// </summary>
    private string GetCustomDeviceName(SerialPortUtilityPro.DeviceInfo d)
    {
        string deviceString = string.Empty;

        deviceString += "Serial: ";
        if (string.IsNullOrWhiteSpace(d.SerialNumber))
        {
            deviceString += "NONE";
        }
        else
        {
            deviceString += d.SerialNumber;
        }
        deviceString += ", ";
        deviceString += d.PortName;

        return deviceString;
    }

    /// <summary>
    /// Copies vendor, product and serial number onto the port; the port name is not set here.
    /// </summary>
    private void updateSerialPortConfig(SerialPortUtilityPro.DeviceInfo info)
    {
        serialPort.VendorID = info.Vendor;
        serialPort.ProductID = info.Product;
        serialPort.SerialNumber = info.SerialNumber;
    }

    /// <summary>
    /// Does nothing for the placeholder. A device missing from the last scan resets the dropdown to
    /// the placeholder instead of connecting.
    /// </summary>
    public void TryConnectSpupComponent()
    {
        int current = tmpDropdown.value;
        if (!IsValidDeviceDropdownIndex(current))
        {
            return;
        }

        SerialPortUtilityPro.DeviceInfo info = connectedDevices[current - 1];
        string selectedKey = BuildDeviceKey(info);
        if (!lastDeviceKeys.Contains(selectedKey))
        {
            Debug.LogWarning("SPUPDeviceSelector: Selected device is no longer connected.");
            tmpDropdown.SetValueWithoutNotify(0);
            tmpDropdown.RefreshShownValue();
            return;
        }

        try
        {
            // The port is closed before its device settings change. A failing close is logged and
            // the open still goes ahead.
            serialPort.Close();
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"SPUPDeviceSelector: Exception while closing before reconnect: {ex}");
        }

        updateSerialPortConfig(info);
        // The port's GameObject is renamed to the dropdown text of the chosen device.
        spupGameObject.name = GetCustomDeviceName(info);
        serialPort.Open();
    }

    public void UpdateDropdownOptions(List<string> newOptions)
    {
        // Replaces all options; the order of newOptions becomes the dropdown index order.
        tmpDropdown.ClearOptions();
        List<TMP_Dropdown.OptionData> mappedOptions = new List<TMP_Dropdown.OptionData>();

        foreach (string option in newOptions)
        {
            mappedOptions.Add(new TMP_Dropdown.OptionData(option));
        }
        tmpDropdown.AddOptions(mappedOptions);
    }

    private void OnSerialPortEvent(SerialPortUtilityPro port, string eventType)
    {
        Debug.Log("Serial port event: " + eventType);
    }

    private void OnApplicationQuit()
    {
        DestroySerialPort();
    }

    private void OnDestroy()
    {
        // Polling stops first, then the port is closed and removed.
        if (deviceRefreshCoroutine != null)
        {
            StopCoroutine(deviceRefreshCoroutine);
            deviceRefreshCoroutine = null;
        }

        DestroySerialPort();
    }
}
