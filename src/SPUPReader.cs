/*
 * Turns text lines read from the serial port into machine updates. ReadCompleteString trims each
 * line and sends lines starting with "#" to command parsing, and all others to position parsing.
 * Position frames carry three coordinates and a spindle speed percentage and go to
 * machineController. Command frames carry an integer id and integer arguments, and are dispatched
 * by id to handlers that set null points or raise the firmware version and enable events.
 * Malformed lines are logged and dropped.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using SerialPortUtility;

public class SPUPReader : MonoBehaviour
{
    public MachineController machineController;
    [SerializeField] private UnityEvent<string> onFirmwareVersionReceived;
    [SerializeField] private UnityEvent<bool> onRealCncEnableChanged;

    private const int RealCncIsEnabledId = 6;
    private const int FirmwareVerId = 8;
    private const int NullCommandId = 9;

    public void ReadCompleteString(object data)
    {
        // Non-string data becomes null and, like blank lines, is ignored.
        string text = data as string;
        
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        text = text.Trim();

        if (text.StartsWith("#", StringComparison.Ordinal))
        {
            HandleCommandFrame(text);
            return;
        }

        HandlePositionFrame(text);
    }

    private void HandlePositionFrame(string text)
    {
        Vector3 location;
        float millRotSpeedPercent;
        if (!TryParseCoordinateFrame(text, out location, out millRotSpeedPercent))
        {
            Debug.LogWarning($"SPUPReader: Invalid coordinate frame '{text}'.");
            return;
        }

        machineController.UpdateTargetAbsoluteMm(location);
        machineController.UpdateMillRotationSpeed(millRotSpeedPercent, true);
    }

    /// <summary>
    /// Needs exactly four comma-separated floats in invariant culture. Example: "10.5,20,30,75"
    /// gives location (10.5, 30, 20) and speed 75.
    /// </summary>
    private bool TryParseCoordinateFrame(string text, out Vector3 location, out float millRotSpeedPercent)
    {
        location = default;
        millRotSpeedPercent = 0f;

        string[] splitText = text.Split(',');
        if (splitText.Length != 4)
        {
            return false;
        }

        float[] numbers = new float[4];

        for (int i = 0; i < splitText.Length; i++)
        {
            if (!float.TryParse(
                splitText[i].Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out numbers[i]))
            {
                return false;
            }
        }

        // The second frame value goes to Vector3.z and the third to Vector3.y.
        location = new Vector3(
            numbers[0],
            numbers[2],
            numbers[1]
        );

        millRotSpeedPercent = numbers[3];
        return true;
    }

    private void HandleCommandFrame(string text)
    {
        int commandId;
        int[] args;

        if (!TryParseCommandFrame(text, out commandId, out args))
        {
            Debug.LogWarning($"SPUPReader: Invalid command frame '{text}'.");
            return;
        }

        switch (commandId)
        {
            case NullCommandId:
                HandleNullCommand(args);
                break;
            case FirmwareVerId:
                HandleFirmwareVersionCommand(args);
                break;
            case RealCncIsEnabledId:
                HandleRealCncIsEnabledCommand(args);
                break;
            default:
                Debug.LogWarning($"SPUPReader: Unknown command #{commandId} with {args.Length} args.");
                break;
        }
    }

    /// <summary>
    /// Example: "#8,1,4" gives id 8 and args [1, 4], and "#9" gives id 9 with an empty args array.
    /// One non-integer part fails the whole frame.
    /// </summary>
    private bool TryParseCommandFrame(string text, out int commandId, out int[] args)
    {
        commandId = 0;
        args = Array.Empty<int>();

        if (!text.StartsWith("#", StringComparison.Ordinal))
        {
            return false;
        }

        string payload = text.Substring(1).Trim();
        if (string.IsNullOrEmpty(payload))
        {
            return false;
        }

        string[] parts = payload.Split(',');

        if (!int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out commandId))
        {
            return false;
        }

        if (parts.Length == 1)
        {
            return true;
        }

        args = new int[parts.Length - 1];
        for (int i = 1; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out args[i - 1]))
            {
                return false;
            }
        }

        return true;
    }

    private void HandleNullCommand(int[] args)
    {
        if (args.Length != 3)
        {
            Debug.LogWarning($"SPUPReader: Null command expects 3 axis flags, got {args.Length}.");
            return;
        }

        // Only a flag of exactly 1 counts as set; any other value leaves that axis off.
        bool nullX = args[0] == 1;
        bool nullY = args[1] == 1;
        bool nullZ = args[2] == 1;

        // The third flag is passed second and the second flag third, the same reordering that
        // position frames apply to their coordinates.
        machineController.SetNullPoint(nullX, nullZ, nullY);
    }

    private void HandleFirmwareVersionCommand(int[] args)
    {
        if (args.Length != 2)
        {
            Debug.LogWarning($"SPUPReader: Firmware command expects 2 version values, got {args.Length}.");
            return;
        }

        // Example: args [1, 4] give "1.4".
        string firmwareVersion = $"{args[0]}.{args[1]}";
        Debug.Log($"Firmware version {firmwareVersion}");
        onFirmwareVersionReceived?.Invoke(firmwareVersion);
    }

    private void HandleRealCncIsEnabledCommand(int[] args)
    {
        if (args.Length != 1)
        {
            Debug.LogWarning($"SPUPReader: Real CNC Status command expects 1 status value, got {args.Length}.");
            return;
        }

        // Any nonzero value means enabled.
        bool isEnabled = args[0] != 0;
        Debug.Log($"Real CNC is enabled: {isEnabled}");
        onRealCncEnableChanged?.Invoke(isEnabled);
    }

    private void HandleCommandPlaceholder(int[] args)
    {
        Debug.Log($"SPUPReader: Received command #6 with args [{string.Join(",", args)}].");
    }
}
