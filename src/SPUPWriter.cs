/*
 * Sends text commands over the port that the base class announces, storing that port when
 * OnPortReady runs.
 */
using UnityEngine;
using UnityEngine.Events;
using SerialPortUtility;


public class SPUPWriter : SPUPSerialPortListener
{
    private SerialPortUtilityPro serialPort;

    /// <summary>
    /// Logs and returns false when no port has arrived yet or the port is closed. Otherwise it
    /// writes the message followed by CR and LF.
    /// </summary>
    public bool TryWriteToPort(string message = "#4,1")
    {
        if (serialPort == null)
        {
            Debug.LogWarning("SPUPWriter serialPort is null. Abort writing attempt.");
            return false;
        }

        if (!serialPort.IsOpened())
        {
            Debug.LogWarning("SPUPWriter serialPort is not open. Abort writing attempt.");
            return false;
        }

        serialPort.WriteCRLF(message);
        return true;
    }

    /// <summary>
    /// Writes like TryWriteToPort and discards its result.
    /// </summary>
    public void WriteToPort(string message = "#4,1")
    {
        TryWriteToPort(message);
    }

    protected override void OnPortReady(SerialPortUtilityPro createdPort)
    {
        serialPort = createdPort;
    }

    protected override void OnSerialPortEvent(SerialPortUtilityPro p, string eventType)
    {
    }
}
