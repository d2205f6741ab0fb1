/*
 * Pairs a labelled camera rig with the camera and optional orbit controller found under its base
 * transform, so a manager can show, hide and reset the rig as a unit. init must run before the
 * show, hide and reset calls, because they use the components it caches. The label comes from
 * Unity Localization, either directly or through a callback.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Serialization;


[Serializable]
public class CameraEntry
{
    [Header("Localization")]
    public LocalizedString localizedLabel;

    [Header("Camera Components")]
    public Transform cameraBase;
    /// <summary>
    /// Set by init; a Camera must exist under cameraBase before enableAll or disableAll is called.
    /// </summary>
    private Camera camera;
    private CameraOrbit cameraOrbit;


    /// <summary>
    /// The camera and the orbit are found even when inactive; a camera without an orbit leaves it
    /// null.
    /// </summary>
    public void init()
    {
        camera = cameraBase.GetComponentInChildren<Camera>(true);
        cameraOrbit = cameraBase.GetComponentInChildren<CameraOrbit>(true);
    }

    public void enableAll()
    {
        camera.gameObject.SetActive(true);
        if (cameraOrbit != null)
        {
            cameraOrbit.gameObject.SetActive(true);
        }
    }

    public void disableAll()
    {
        camera.gameObject.SetActive(false);
        if (cameraOrbit != null)
        {
            cameraOrbit.gameObject.SetActive(false);
        }
    }

    public void resetCameraOrbit()
    {
        if (cameraOrbit == null)
        {   // CameraOrbit for this camera doesn't exist
            return;
        }
        cameraOrbit.resetOrientation();
    }

    // Synchronous helper
    public string GetLocalizedLabel()
    {
        // An unset or empty reference gets the fixed fallback text and never queries the
        // localization tables.
        if (localizedLabel != null && !localizedLabel.IsEmpty)
        {
            return localizedLabel.GetLocalizedString();
        }
        return "translation missing";
    }

    // Returns the localized string via a callback
    public void GetLocalizedLabelAsync(Action<string> onComplete)
    {
        if (localizedLabel != null && !localizedLabel.IsEmpty)
        {
            
            // The callback fires when the asynchronous lookup completes, possibly on a later
            // frame; the fallback path below calls it immediately instead.
            localizedLabel.GetLocalizedStringAsync().Completed += (op) =>
                onComplete?.Invoke(op.Result);
            return;
        }
        onComplete?.Invoke("translation missing");
    }


}
