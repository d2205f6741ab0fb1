/*
 * Moves workpiece dimensions between three text fields and integer values, and exposes the index
 * chosen in the material dropdown.
 */
using UnityEngine;
using TMPro;

public class CreateWorkpieceCanvas : MonoBehaviour
{
    public TMP_InputField dimensionWidth;
    public TMP_InputField dimensionDepth;
    public TMP_InputField dimensionHeight;
    public TMP_Dropdown materialDropdown;

    /// <summary>
    /// Returns the parsed integer. Otherwise it logs a warning naming the field and returns 0, so
    /// "12a" gives 0 and callers cannot tell an invalid entry from a typed zero.
    /// </summary>
    int ParseInput(string input, string fieldName)
    {
        int value;
        if (int.TryParse(input, out value))
        {
            return value;
        }
        else
        {
            Debug.LogWarning($"Invalid input in {fieldName}.");
            return 0;
        }
    }

    public void SetDimensions(int width, int depth, int height)
    {
        dimensionWidth.text = width.ToString();
        dimensionDepth.text = depth.ToString();
        dimensionHeight.text = height.ToString();
    }

    public Vector3Int GetDimensions()
    {
        int width = ParseInput(dimensionWidth.text, "dimensionWidth");
        int depth = ParseInput(dimensionDepth.text, "dimensionDepth");
        int height = ParseInput(dimensionHeight.text, "dimensionHeight");
        // The vector holds width in x, depth in y and height in z.
        return new Vector3Int(width, depth, height);
    }

    public int GetMaterialDropdownID()
    {
        return materialDropdown.value;
    }
}
