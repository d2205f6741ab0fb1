using System;
using UnityEngine;
using UnityEngine.Rendering;

// MOST COORDS ARE RELATIVE -> relative to machine axis_1
// CAN BE CONFUSING
// For consistency reasons the Machine Control API works in absolute coordinates
// (=relative to machine):
// - it sets the null point directly and sends absolute coords to given position
// - it reads and outputs absolute values for positions / limits
public class MachineController : MonoBehaviour
{
    [Space(10)] // Adds vertical space in Inspector
    public Vector2 axis_1_limits = new Vector2(-2f, 2f);
    public Vector2 axis_2_limits = new Vector2(-2f, 2f);
    public Vector2 axis_3_limits = new Vector2(-0.5f, 0.5f);

    [Space(2)] // Adds vertical space in Inspector

    [Header("Movement")]
    public float smoothingTime = 0.1f;

    public float maxSpeed = 2.0f;   // Maximum speed in hardware in mm/s
    private const float UNIT_CONVERSION_FACTOR = 1000f; // mm per m
    Vector3 null_point = (Vector3.zero);  //mm

    [Header("Axis Settings")]
    [Space(2)] // Adds vertical space in Inspector
    public GameObject axis_1_parent;
    public GameObject axis_2_parent;
    public GameObject axis_3_parent;
    public GameObject axis_4_parent;


    [Space(10)] // Adds vertical space in Inspector
    public Transform refPointLocator;

    private Vector3 target_position;
    private Vector3 nullCoords;

    private Vector3 velocityAxis1 = Vector3.zero;
    private Vector3 velocityAxis2 = Vector3.zero;
    private Vector3 velocityAxis3 = Vector3.zero;

    private float targetMillRotSpeed;
    private float curMillRotSpeed;
    private const float MAX_MILL_ROT_SPEED = 12000f;

    // Event to notify subscribers when the null point changes
    public event Action<Vector3> NullPointSet;

    private void Start()
    {


    }

    void Update()
    {
        HandleAxisMovementDamp();

        HandleMillRotation();

    }

    /// <summary>
    /// Each axis eases toward target_position, is limited by maxSpeed and clamped to the reference
    /// limits; the axes map z to axis 1, x to axis 2 and y to axis 3.
    /// </summary>
    void HandleAxisMovementDamp()
    {
        // returns relative values - this is the relative position in mm from the machine origin (end stop of axis_1)
        var (axis_1_limits, axis_2_limits, axis_3_limits) = getLimitsRef();

        if (axis_1_parent != null)
        {
            Vector3 currentPosition = axis_1_parent.transform.localPosition;
            float x = Mathf.SmoothDamp(currentPosition.z, target_position.z, ref velocityAxis1.z, smoothingTime, maxSpeed);
            // Clamping after damping keeps the model inside travel even when the target is outside
            // it; velocity is not reset, so the damp keeps pushing against the limit.
            x = Mathf.Clamp(x, axis_1_limits.x, axis_1_limits.y);
            axis_1_parent.transform.localPosition = new Vector3(currentPosition.x, currentPosition.y, x);
        }

        if (axis_2_parent != null)
        {
            Vector3 currentPosition = axis_2_parent.transform.localPosition;
            float y = Mathf.SmoothDamp(currentPosition.x, target_position.x, ref velocityAxis2.x, smoothingTime, maxSpeed);
            y = Mathf.Clamp(y, axis_2_limits.x, axis_2_limits.y);
            axis_2_parent.transform.localPosition = new Vector3(y, currentPosition.y, currentPosition.z);
        }

        if (axis_3_parent != null)
        {
            Vector3 currentPosition = axis_3_parent.transform.localPosition;
            float z = Mathf.SmoothDamp(currentPosition.y, target_position.y, ref velocityAxis3.y, smoothingTime, maxSpeed);
            z = Mathf.Clamp(z, axis_3_limits.x, axis_3_limits.y);
            axis_3_parent.transform.localPosition = new Vector3(currentPosition.x, z, currentPosition.z);
        }
    }

    void HandleMillRotation()
    {
        // Gradually interpolate curMillRotSpeed towards targetMillRotSpeed
        float rotationSmoothingSpeed = 5f; // Adjust this value to control the ramp speed

        // Threshold below which the speed snaps to its target
        float smallValueConstant = 0.01f;

        // Snapping near the target stops Lerp from approaching it forever.
        if (Mathf.Abs(curMillRotSpeed - targetMillRotSpeed) < smallValueConstant)
        {
            curMillRotSpeed = targetMillRotSpeed;
        }
        else if (Mathf.Abs(curMillRotSpeed + targetMillRotSpeed) < smallValueConstant)
        {
            curMillRotSpeed = 0;
        }
        else
        {
            // Clamp01 keeps the Lerp factor at most 1 on long frames, so the speed never
            // overshoots.
            curMillRotSpeed = Mathf.Lerp(curMillRotSpeed, targetMillRotSpeed, Mathf.Clamp01(rotationSmoothingSpeed * Time.deltaTime));
        }

        // Rotate the spindle around the Y-axis using a quaternion-based rotation
        float newYRotation = (axis_4_parent.transform.eulerAngles.y + Time.deltaTime * 100 * curMillRotSpeed) % 360f;
        Quaternion newRotation = Quaternion.Euler(0f, newYRotation, 0f);
        axis_4_parent.transform.rotation = newRotation;
    }

    /// <summary>
    /// Null coordinates are reference coordinates minus the null point; e.g. ref 0.3 with null
    /// point 0.1 gives 0.2.
    /// </summary>
    Vector3 RefToNullCoords(Vector3 refCoords)
    {
        return (refCoords - null_point);
    }

    Vector3 NullToRefCoords(Vector3 nullCoords)
    {
        return (nullCoords + null_point);
    }

    /// <summary>
    /// Sets the null point based on the current target position.
    /// </summary>
    public void SetNullPoint(bool setX = true, bool setY = true, bool setZ = true)
    {
        float oldX = null_point.x;
        float oldY = null_point.y;
        float oldZ = null_point.z;
        float newX = setX ? target_position.x : oldX;
        float newY = setY ? target_position.y : oldY;
        float newZ = setZ ? target_position.z : oldZ;

        null_point = new Vector3(newX, newY, newZ);

        // Must run after null_point changes so nullCoords reads zero on the newly set axes.
        SyncNullCoordsFromTarget();
        Debug.Log($"Null Point set to {null_point}!");

        NullPointSet?.Invoke(null_point);
    }

    public void SetNullPointFromRefPoint()
    {
        Debug.Log($"nullCoords before negation: {nullCoords}");
        // Negating the current null coordinates moves the null point so the reference point
        // becomes the offset.
        null_point = -nullCoords;
        Debug.Log($"null_point after negation: {null_point}");

        SyncNullCoordsFromTarget();

        NullPointSet?.Invoke(null_point);
    }

    public void SetNullPointToRefPoint()
    {
        null_point = Vector3.zero;
        target_position = Vector3.zero;
        
        SyncNullCoordsFromTarget();

        NullPointSet?.Invoke(null_point);
    }

    void SyncNullCoordsFromTarget()
    {
        nullCoords = RefToNullCoords(target_position);
    }

    /// <summary>
    /// Input is in millimetres relative to the null point; 1500 mm becomes 1.5 m before the offset
    /// is added.
    /// </summary>
    public void UpdateTargetAbsoluteMm(Vector3 newNullCoordsMm)
    {
        Vector3 newNullCoordsMeters = newNullCoordsMm / UNIT_CONVERSION_FACTOR;

        target_position = NullToRefCoords(newNullCoordsMeters);
        nullCoords = newNullCoordsMeters;
    }

    public void UpdateTargetRelativeMm(Vector3 positionDeltaMm)
    {
        Vector3 positionDeltaMeters = positionDeltaMm / UNIT_CONVERSION_FACTOR;

        // Deltas accumulate with no clamp here; only the visible motion is clamped, so the target
        // can lie beyond the limits.
        target_position += positionDeltaMeters;

        nullCoords = RefToNullCoords(target_position);
    }

    /// <summary>
    /// Without usePercent the target is always 100 and speed is ignored; with it, speed is used as
    /// given.
    /// </summary>
    public void UpdateMillRotationSpeed(float speed, bool usePercent = false)
    {
        if (!usePercent)
        {
            targetMillRotSpeed = 100; // Top speed
        }
        else
        {
            targetMillRotSpeed = speed;
        }
    }
    public float GetMillRotationSpeed()
    {
        return targetMillRotSpeed;
    }

    public Vector3 getCurNullCoords()
    {
        return nullCoords;
    }
    public Vector3 getCurRefCoords()
    {
        return target_position;
    }
    /// <summary>
    /// Subtracts the locator offset per axis; e.g. limits (-2, 2) with locator z 0.5 give (-2.5,
    /// 1.5).
    /// </summary>
    public (Vector2, Vector2, Vector2) getLimitsRef()
    {
        Vector2 tmpLimits_1 = axis_1_limits - new Vector2(refPointLocator.localPosition.z, refPointLocator.localPosition.z);
        Vector2 tmpLimits_2 = axis_2_limits - new Vector2(refPointLocator.localPosition.x, refPointLocator.localPosition.x);
        Vector2 tmpLimits_3 = axis_3_limits - new Vector2(refPointLocator.localPosition.y, refPointLocator.localPosition.y);
        return (tmpLimits_1, tmpLimits_2, tmpLimits_3);
    }
}
