/*
 * Connects UI controls to the milling setup. It activates one router bit object and hands its mesh
 * to the MillingHead, maps a 0–1 slider to the bit locator's vertical offset, and applies clamped
 * workpiece size and material. Bit and workpiece changes both end by reinitialising the workpiece
 * so its model is rebuilt.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


public class ToolsManager : MonoBehaviour {
    [Header("Workpiece")] [Space(2)]
    public Workpiece workpiece;
    public List<Material> workpieceMaterials;

    [Header("Router")] [Space(2)] public MillingHead millingHead;
    public List<GameObject> routerBitList;
    [Space(2)] public Transform routerBitLocator;
    [Tooltip("Length Value in mm")] public float routerBitLengthMm = 20f;
    public Slider routerBitHeightSlider;
    float routerBitHeight;
    float routerBitHeightMax = 0.01f;
    float routerBitHeightMin = -0.01f;

    private Vector3Int maxWorkpieceDimensions = new Vector3Int(300,480, 60); //mm
    Vector3Int minWorkpieceDimensions = new Vector3Int(10, 10, 10);
    int currentRouterBitIndex;

    void Start() {
        // The height limits are computed before the slider listener is attached, so the first
        // slider change already uses them.
        UpdateRouterBitParams();
        if (routerBitHeightSlider != null) {
            routerBitHeightSlider.onValueChanged.AddListener(SetRouterBitHeight);
        }

        currentRouterBitIndex = 1;
        SwitchToRouterBit(currentRouterBitIndex);
    }

    public void ResetCurWorkpiece() {
        if (workpiece != null) {
            workpiece.ReInit();
        }
    }

    public void UpdateRouterBitParams() {
        // The slider range is a quarter of the bit length on either side of zero, in metres. A 20
        // mm bit gives ±0.005, so slider 0.5 puts the locator at 0 and slider 1 at 0.005.
        routerBitHeightMax = routerBitLengthMm / 4000;
        routerBitHeightMin = -routerBitLengthMm / 4000;
    }

    public void SetRouterBitHeight(float value) {
        // Ensure the value is within the range of 0.0f to 1.0f
        value = Mathf.Clamp01(value);
        // Interpolate the router bit height in metres based on the value
        routerBitHeight = Mathf.Lerp(routerBitHeightMin, routerBitHeightMax, value);
        routerBitLocator.localPosition = new Vector3(
                routerBitLocator.localPosition.x,
                routerBitHeight,
                routerBitLocator.localPosition.z
            );
    }

    public void SwitchToRouterBit(int bitIndex) { 
        currentRouterBitIndex = bitIndex;
        for (int i = 0; i < routerBitList.Count; i++) {
            if (i == bitIndex) { //activate the bit we want
                routerBitList[i].SetActive(true);
                millingHead.inputMesh = routerBitList[i]; //assign millingHead input routerbit mesh
                // The head is reinitialised before the workpiece because Workpiece.ReInit fails
                // unless the head is ready, and it uses the head's Head. An index outside the list
                // deactivates every bit and reinitialises neither.
                millingHead.Reinit();
                ResetCurWorkpiece();
            } else { //deactivate all other bits
                routerBitList[i].SetActive(false);
            }
        }
    }

    public void SetWorkpieceParameters(int width = 100, int depth = 100, int height = 10, int materialId = 0) {
        // Each axis is clamped in mm: width 10–300, depth 10–480, height 10–60. For example, width
        // 500 becomes 300.
        width = Mathf.Clamp(width, minWorkpieceDimensions.x, maxWorkpieceDimensions.x);
        depth = Mathf.Clamp(depth, minWorkpieceDimensions.y, maxWorkpieceDimensions.y);
        height = Mathf.Clamp(height, minWorkpieceDimensions.z, maxWorkpieceDimensions.z);

        materialId = Mathf.Clamp(materialId, 0, workpieceMaterials.Count - 1);
        // The vector is stored as (width, height, depth), so y is height and z is depth;
        // GetWorkpieceParameters reorders it back to (width, depth, height).
        workpiece.dimensionsMm = new Vector3Int(width, height, depth);
        // A new renderer with the chosen material replaces the old one before the reset rebuilds
        // the model.
        workpiece.SetRenderer(workpieceMaterials[materialId]);
        ResetCurWorkpiece();
        Debug.Log($"Workpiece is now {width} wide, {depth} deep and {height} high with material {materialId}.");
    }

    public (int,int,int) GetWorkpieceParameters() {
        int width = workpiece.dimensionsMm.x;
        int depth = workpiece.dimensionsMm.z;
        int height = workpiece.dimensionsMm.y;
        return (width, depth, height);
    }
}
