/*
 * Replays a text log into the machine controller, reading one comma-separated line per frame and
 * sending it as target position and spindle speed, as the serial reader does with live data.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

public class SPUPSimulation : MonoBehaviour
{
    public MachineController machineController;
    string filePath;

    StreamReader reader;

    public void Start()
    {
        // The log sits under Application.dataPath. If it is missing, reader stays null and every
        // frame sends zero values.
        filePath = Path.Combine(Application.dataPath, "Misc/test_log.txt");

        if (File.Exists(filePath))
        {
            reader = new StreamReader(filePath);
        }
        else
        {
            Debug.LogError("File not found: " + filePath);
        }
    }
    /// <summary>
    /// Runs each frame, so playback speed follows the frame rate. At end of file, or for a line
    /// with fewer than four fields, it sends Vector3.zero and speed 0.
    /// </summary>
    public void Update()
    {
        (Vector3 target_pos, float millRotSpeed) = read_next_log_line();

        machineController.UpdateTargetAbsoluteMm(target_pos);
        machineController.UpdateMillRotationSpeed(millRotSpeed, false);
    }

    private (Vector3, float) read_next_log_line()
    {
        Vector3 target_pos = Vector3.zero;
        float millRotSpeed = 0f;
        if (reader != null && !reader.EndOfStream)
        {
            string line = reader.ReadLine();
            // Assuming your log format is "x,y,z,w"
            string[] values = line.Split(',');

            if (values.Length >= 4)
            {
                float x = float.Parse(values[0], System.Globalization.CultureInfo.InvariantCulture);
                float y = float.Parse(values[1], System.Globalization.CultureInfo.InvariantCulture);
                float z = float.Parse(values[2], System.Globalization.CultureInfo.InvariantCulture);
                float w = float.Parse(values[3], System.Globalization.CultureInfo.InvariantCulture);


                // Values go to x, y and z in file order, with no axis swap.
                target_pos = new Vector3(x, y, z);
                millRotSpeed = w;
                Debug.Log($"values from log{target_pos} {millRotSpeed}");
            }
        }
        else if (reader != null && reader.EndOfStream)
        {
            Debug.Log("End of log file reached.");
            // Closing and nulling the reader makes later calls skip both branches and return
            // zeros.
            reader.Close();
            reader = null;
        }
        return (target_pos, millRotSpeed);
    }

    void OnDestroy()
    {
        // Ensure the file is closed if you switch scenes
        if (reader != null)
            reader.Close();
    }
}
