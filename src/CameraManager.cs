/*
 * Keeps one camera rig active at a time, cycles through the rigs on an input action, and mirrors
 * the choice in highlight objects and an upper-cased localized label. Awake builds the input
 * actions before OnEnable binds them. Start initialises every entry before showing the first one.
 * The label is redrawn whenever the selected locale changes. The switching, labelling and
 * orbit-reset paths all share the current index.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

public class CameraManager : MonoBehaviour
{
    [SerializeField]
    private List<CameraEntry> cameraList = new List<CameraEntry>();

    [Header("UI References")]
    public TMP_Text cameraNameLabel;

    [Tooltip("Must be the same amount as cameras and in the same order")]
    public List<GameObject> buttonHighlights;

    private int currentCameraIndex;

    private CNCInputActions cncInputActions;
    private InputAction cycleActive;
    private InputAction resetOrbit;

    private void Awake()
    {
        cncInputActions = new CNCInputActions();
    }

    private void Start()
    {
        // Entries must cache their components before SwitchToCamera enables or disables them.
        foreach(CameraEntry ce in cameraList)
        {
            ce.init();
        }
        currentCameraIndex = 0;
        SwitchToCamera(0);
        UpdateCurrentCameraLabel();

        // Removed again in OnDestroy, so a destroyed manager is not called back on later locale
        // changes.
        LocalizationSettings.SelectedLocaleChanged += OnLocaleChanged;
    }

    void OnDestroy()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnLocaleChanged;
    }

    private void OnEnable()
    {
        cycleActive = cncInputActions.Cameras.CycleActive;
        cycleActive.Enable();
        cycleActive.performed += SwitchToNext;

        resetOrbit = cncInputActions.Cameras.ResetOrbit;
        resetOrbit.Enable();
        resetOrbit.performed += resetActiveCameraOrbit;
    }
    private void OnDisable()
    {
        cycleActive.performed -= SwitchToNext;
        resetOrbit.performed -= resetActiveCameraOrbit;
        cycleActive.Disable();
        resetOrbit.Disable();
    }

    /// <summary>
    /// The index is stored first so the label update reads the new entry. buttonHighlights is
    /// indexed in step with cameraList, so it needs at least as many items.
    /// </summary>
    public void SwitchToCamera(int cameraIndex)
    {
        currentCameraIndex = cameraIndex;
        for (int i = 0; i < cameraList.Count; i++)
        {
            if (i == cameraIndex)
            {
                cameraList[i].enableAll();
            }
            else
            {
                cameraList[i].disableAll();
            }
            buttonHighlights[i].SetActive(i == cameraIndex);
        }

        UpdateCurrentCameraLabel();
    }

    void OnLocaleChanged(Locale locale)
    {
        Debug.Log("Locale changed to: " + locale.LocaleName);
        // Update your UI accordingly
        UpdateCurrentCameraLabel();
    }

    public void UpdateCurrentCameraLabel()
    {
        cameraNameLabel.text = cameraList[currentCameraIndex].GetLocalizedLabel().ToUpper();
    }

    public void SwitchToNext(InputAction.CallbackContext context)
    {
        // With three cameras, index 2 wraps to 0; the modulo needs a non-empty list.
        int nextCameraIndex = (currentCameraIndex + 1) % cameraList.Count; // Loop around if at the end
        SwitchToCamera(nextCameraIndex);
    }

    public void resetActiveCameraOrbit()
    {
        cameraList[currentCameraIndex].resetCameraOrbit();
    }
    /// <summary>
    /// The input-bound overload, hooked up in OnEnable; the parameterless overload does the same
    /// reset for callers that have no input context.
    /// </summary>
    public void resetActiveCameraOrbit(InputAction.CallbackContext context)
    {
        if(!context.performed)
        {
            return;
        }

        cameraList[currentCameraIndex].resetCameraOrbit();
    }
}
