/*
 * Sizes and places a tooltip panel that has a header and a content text. SetText fills both texts
 * and recomputes the layout size. Update recomputes the layout in the editor outside play mode.
 * While playing, it moves the panel to the mouse and picks a pivot by screen quadrant, so the
 * panel opens towards the screen centre.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

[ExecuteInEditMode]
public class Tooltip : MonoBehaviour
{

    public TextMeshProUGUI headerField;
    public TextMeshProUGUI contentField;
    public LayoutElement layoutElement;
    public VerticalLayoutGroup verticalLayoutGroup;
    public RectTransform rectTransform;
    public float maxPreferredWidth = 300f;

    public void SetText(string content, string header = "")
    {
        headerField.text = header;
        contentField.text = content;
        SetLayoutElement();
    }

    /// <summary>
    /// Caps the width at maxPreferredWidth only when a text would need more; -1 leaves the
    /// LayoutElement width unset.
    /// </summary>
    private void SetLayoutElement()
    {

        float horLayoutPadding = verticalLayoutGroup.padding.left + verticalLayoutGroup.padding.right;
        float verLayoutPadding = verticalLayoutGroup.padding.top + verticalLayoutGroup.padding.bottom;
        float verLayoutSpacing = verticalLayoutGroup.spacing;

        float headerPreferredWidth = headerField.preferredWidth + horLayoutPadding;
        float contentPreferredWidth = contentField.preferredWidth + horLayoutPadding;
        float headerPreferredHeight = headerField.preferredHeight;
        float contentPreferredHeight = contentField.preferredHeight;

        if (headerPreferredWidth > maxPreferredWidth || contentPreferredWidth > maxPreferredWidth)
        {
            layoutElement.preferredWidth = maxPreferredWidth;
        }
        else
        {
            layoutElement.preferredWidth = -1f;
        }

        // Spacing is added only when both texts have height. Example: padding 20, header 30,
        // content 50 and spacing 5 give 105, or 70 without a header.
        if (headerPreferredHeight == 0f || contentPreferredHeight == 0f)
        {
            layoutElement.preferredHeight = verLayoutPadding + headerPreferredHeight + contentPreferredHeight;
        }
        else
        {
            layoutElement.preferredHeight = verLayoutPadding + headerPreferredHeight + contentPreferredHeight + verLayoutSpacing;
        }

    }

    private void Update()
    {
        if (Application.isEditor && !Application.isPlaying) //test layout element
        {
            SetLayoutElement();
        }

        if ((Application.isEditor && Application.isPlaying) || !Application.isEditor)
        {
            Vector2 position = Mouse.current.position.ReadValue();

            Vector2 normalizedPosition = new Vector2(
            position.x / Screen.width,
            position.y / Screen.height
            );

            Vector2 newPivot = CalculatePivot(normalizedPosition);

            rectTransform.pivot = newPivot;

            transform.position = position;
        }
    }

    /// <summary>
    /// Pivots lie 0.05 beyond the rect, so the panel sits slightly off the cursor. Example: the
    /// mouse at (0.2, 0.8) of the screen gives (-0.05, 1.05), so the panel hangs right of and below
    /// the cursor.
    /// </summary>
    private Vector2 CalculatePivot(Vector2 normalizedPosition)
    {
        Vector2 topLeft = new Vector2(-0.05f, 1.05f);
        Vector2 topRight = new Vector2(1.05f, 1.05f);
        Vector2 bottomLeft = new Vector2(-0.05f, -0.05f);
        Vector2 bottomRight = new Vector2(1.05f, -0.05f);

        if (normalizedPosition.x < 0.5f && normalizedPosition.y >= 0.5f)
        {
            return topLeft;
        }
        if (normalizedPosition.x > 0.5f && normalizedPosition.y >= 0.5f)
        {
            return topRight;
        }
        if (normalizedPosition.x <= 0.5f && normalizedPosition.y < 0.5f)
        {
            return bottomLeft;
        }

        return bottomRight;
    }
}
