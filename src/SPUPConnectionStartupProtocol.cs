/*
 * Sends the configured startup commands through the writer once per serial connection. An OPENED
 * event schedules the run on unityThread. A flag blocks repeat runs until a CLOSED event or a
 * newly created port clears it.
 */
using UnityEngine;

public class SPUPConnectionStartupProtocol : SPUPSerialPortListener
{
    [SerializeField]
    private SPUPWriter writer;

    [SerializeField]
    private string[] startupCommands = new[] { "#8,1" };

    bool hasRunForCurrentConnection;

    protected override void OnPortReady(SerialPortUtility.SerialPortUtilityPro createdPort)
    {
        hasRunForCurrentConnection = false;
    }

    protected override void OnSerialPortEvent(SerialPortUtility.SerialPortUtilityPro p, string eventType)
    {
        if (eventType == "OPENED")
        {
            unityThread.Post(_ => RunStartupProtocol(), null);
            return;
        }

        if (eventType == "CLOSED")
            hasRunForCurrentConnection = false;
    }

    private void RunStartupProtocol()
    {
        if (hasRunForCurrentConnection)
            return;

        if (writer == null)
        {
            Debug.LogWarning($"{nameof(SPUPConnectionStartupProtocol)} writer is null. Startup protocol skipped.");
            // Returning without setting the flag lets a later OPENED event try again once a writer
            // is assigned.
            return;
        }

        // An empty or null command list still counts as done, so later OPENED events on this
        // connection do nothing.
        if (startupCommands == null || startupCommands.Length == 0)
        {
            hasRunForCurrentConnection = true;
            return;
        }

        foreach (string command in startupCommands)
        {
            // Blank entries are skipped and the rest are trimmed, so " #8,1 " is sent as "#8,1".
            if (!string.IsNullOrWhiteSpace(command))
                writer.WriteToPort(command.Trim());
        }

        hasRunForCurrentConnection = true;
    }
}
