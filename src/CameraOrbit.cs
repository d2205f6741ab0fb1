/*
 * Orbits a camera rig by rotating this transform with a left-button drag, and dollies the child
 * camera along its view direction with the zoom input. The input callbacks only change the
 * accumulated rotation and the target zoom; Update eases the camera toward them each frame.
 * Callbacks are ignored while the pointer is over UI, using the flag Update last sampled.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Serialization;

//This script allows orbiting of the camera around the pivot point of the 3d model, just like in blender.

public class CameraOrbit : MonoBehaviour
{
    [Header("Orbit")]
    public float rotationSpeed = 50.0f;
    public float maxX = 80.0f;
    /// <summary>
    /// Lower pitch bound, 0 by default, so with maxX at 80 the pitch stays between 0 and 80
    /// degrees.
    /// </summary>
    public float minX;
    [Space(5)]
    public bool clampY;
    public float minY = -90.0f;
    public float maxY = 90.0f;

    [Header("Zoom")]
    public float zoomSpeed = 1.0f;
    public float maxZoom = 0.5f;
    public float minZoom = 0.0f;

    public float zoomLerpSpeed = 10f;
    /// <summary>
    /// Offset along the camera's forward axis, held within minZoom..maxZoom; currentZoom trails it
    /// in Update.
    /// </summary>
    private float targetZoom;
    private float currentZoom;

    private Vector3 currentRotation;

    private Transform cameraTransform;
    private Transform cameraLocator;

    private CNCInputActions cncInputActions;
    
    private bool isDragging;
    private bool isPointerOverUI;

    private void Awake()
    {
        cncInputActions = new CNCInputActions();
    }

    private void OnEnable()
    {
        // Enables the whole action asset owned by this instance, not only the two actions bound
        // here.
        cncInputActions.Enable();
        cncInputActions.Cameras.Look.performed += OnLookPerformed;
        cncInputActions.Cameras.Zoom.performed += OnZoomPerformed;
    }

    private void OnDisable()
    {
        cncInputActions.Cameras.Look.performed -= OnLookPerformed;
        cncInputActions.Cameras.Zoom.performed -= OnZoomPerformed;
        cncInputActions.Disable();
    }

    void Start()
    {
        cameraTransform = GetComponentInChildren<Camera>(true).transform;
        // The camera's parent is the rest position that the zoom offset is added to.
        cameraLocator = cameraTransform.parent;

        resetOrientation();
    }

    void Update()
    {
        isPointerOverUI = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

        // Exponential easing: at 60 fps with zoomLerpSpeed 10, about a sixth of the remaining gap
        // closes each frame, and the position then eases toward the result the same way.
        currentZoom = Mathf.Lerp(currentZoom, targetZoom, Time.deltaTime * zoomLerpSpeed);

        // Move the camera along its forward vector based on the current zoom
        cameraTransform.position = Vector3.Lerp(cameraTransform.position, cameraLocator.position + cameraTransform.forward * currentZoom, Time.deltaTime * zoomLerpSpeed);
    }

    private void OnLookPerformed(InputAction.CallbackContext context)
    {
        if(isPointerOverUI)
        {
            return;
        }
        if (Mouse.current.leftButton.isPressed)
        {
            Vector2 lookValue = context.ReadValue<Vector2>();

            // Vertical drag changes pitch (inverted) and horizontal drag changes yaw. The angles
            // are accumulated here rather than read back from the transform, so the clamps apply
            // to the running total.
            currentRotation.x += -lookValue.y * rotationSpeed * Time.deltaTime;
            currentRotation.y += lookValue.x * rotationSpeed * Time.deltaTime;
            
            // Clamp the rotation values
            currentRotation.x = Mathf.Clamp(currentRotation.x, minX, maxX);
            if(clampY)
            {
                currentRotation.y = Mathf.Clamp(currentRotation.y, minY, maxY);
            }

            transform.localRotation = Quaternion.Euler(currentRotation);
        }
    }
    private void OnZoomPerformed(InputAction.CallbackContext context)
    {
        if(isPointerOverUI)
        {
            return;
        }
        float zoomValue = context.ReadValue<float>();
        // A scroll value of 120 with zoomSpeed 1 adds 0.12, and the clamp then keeps the result
        // within 0..0.5 by default.
        targetZoom += zoomValue * zoomSpeed * 0.001f;
        
        targetZoom = Mathf.Clamp(targetZoom, minZoom, maxZoom);
    }    
    /// <summary>
    /// Zeroes only the targets and the rotation; currentZoom and the camera position ease back over
    /// the following frames.
    /// </summary>
    public void resetOrientation()
    {
        currentRotation = Vector3.zero;
        targetZoom = 0;
        transform.localRotation = Quaternion.identity;
    }
}
