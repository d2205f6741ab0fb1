using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Calls onCloseMenu when the left mouse button is pressed outside the panel and outside its opener
/// button.
/// </summary>
public class CloseMenuOnClickOutside : MonoBehaviour
{
    [Tooltip("Canvas that contains this menu (must have a GraphicRaycaster)." +
             "If left null, the next Canvas above GameObject is used.")]
    public Canvas uiCanvas;

    [Tooltip("Optional: explicitly set the RectTransform of the panel. " +
             "If left null, the RectTransform on this GameObject is used.")]
    public RectTransform panelRectTransform;

    [Tooltip("Optional: opener button RectTransform. " +
             "Clicks on this button (or its children) will not close the menu." +
             "If left null, a sibling button is used.")]
    public RectTransform openerButtonRectTransform;

    [Tooltip("Called when the menu should close.")]
    public UnityEngine.Events.UnityEvent onCloseMenu;

    private GraphicRaycaster raycaster;
    private EventSystem eventSystem;

    void Awake()
    {
        // Auto fill references if not set
        if (uiCanvas == null)
            uiCanvas = GetComponentInParent<Canvas>();

        // Without a GraphicRaycaster, no click counts as inside, so every click closes the menu.
        if (uiCanvas != null)
            raycaster = uiCanvas.GetComponent<GraphicRaycaster>();

        if (panelRectTransform == null)
            panelRectTransform = GetComponent<RectTransform>();

        if (openerButtonRectTransform == null)
            openerButtonRectTransform = FindSiblingButtonRectTransform();

        // Read once in Awake. If no EventSystem exists yet, every click closes the menu.
        eventSystem = EventSystem.current;
    }

    void Update()
    {
        // Only run when the menu is shown
        if (!gameObject.activeInHierarchy)
            return;

        // Mouse.current is null when no mouse is connected, and then clicks are never checked.
        var mouse = Mouse.current;
        if (mouse == null)
            return;

        // Check if left button was pressed on this frame
        if (!mouse.leftButton.wasPressedThisFrame)
            return;

        Vector2 screenPos = mouse.position.ReadValue();

        // If the pointer is over the panel or over the opener button, do nothing.
        if (IsPointerOverPanelOrOpener(screenPos))
            return;

        // Otherwise, close the menu
        onCloseMenu?.Invoke();
    }

    /// <summary>
    /// Returns true if the pointer (in screen space) is currently over:
    /// - this GameObject's RectTransform (the menu), OR
    /// - the opener button's RectTransform
    /// </summary>
    private bool IsPointerOverPanelOrOpener(Vector2 screenPos)
    {
        if (raycaster == null || eventSystem == null)
            return false;

        var pointerData = new PointerEventData(eventSystem)
        {
            position = screenPos
        };

        var results = new List<RaycastResult>();
        // Only this canvas is tested. A click on a menu in another canvas counts as outside.
        raycaster.Raycast(pointerData, results);

        foreach (var r in results)
        {
            Transform hitTransform = r.gameObject.transform;

            // Check if it's the panel or a child of the panel
            if (panelRectTransform != null)
            {
                // IsChildOf also matches the transform itself, so the equality check adds nothing.
                if (hitTransform == panelRectTransform ||
                    hitTransform.IsChildOf(panelRectTransform))
                {
                    return true;
                }
            }

            // Check if it's the opener button or its children
            if (openerButtonRectTransform != null)
            {
                if (hitTransform == openerButtonRectTransform ||
                    hitTransform.IsChildOf(openerButtonRectTransform))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Tries to find a sibling Button RectTransform in the same parent.
    /// This lets you just nest this script under a panel GameObject that
    /// has a sibling opener button.
    /// </summary>
    private RectTransform FindSiblingButtonRectTransform()
    {
        if (transform.parent == null)
            return null;

        foreach (Transform sibling in transform.parent)
        {
            if (sibling == transform)
                continue;

            Button button = sibling.GetComponent<Button>();
            if (button != null)
                return button.GetComponent<RectTransform>();
        }

        return null;
    }
}
