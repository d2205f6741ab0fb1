/*
 * Slides a panel sideways by hideDistance and back again on each TogglePanel call. Update eases
 * the panel to its target, and each toggle swaps the arrow sprite between arrowRight and
 * arrowLeft.
 */
using TMPro;
using UnityEngine;

public class PanelToggleHide : MonoBehaviour
{
    private RectTransform panelRectTransform;

    public float hideDistance = 100f;
    public float toggleDuration = 0.6f;
    public bool toggleRightDirection = true;

    /// <summary>
    /// Position captured in Start. Showing the panel always returns it here.
    /// </summary>
    private Vector2 panelRectTransformStartPosition;
    private Vector2 panelRectTransformTargetPosition;
    private float elapsedTime;

    public UnityEngine.UI.Image arrowImage;
    public Sprite arrowRight;
    public Sprite arrowLeft;

    private bool isHidden = false;
    private bool isAnimating = false;

    // Start is called before the first frame update
    void Start()
    {
        panelRectTransform = GetComponent<RectTransform>();
        panelRectTransformStartPosition = panelRectTransform.anchoredPosition;

        arrowImage.sprite = toggleRightDirection ? arrowRight : arrowLeft;
    }

    public void TogglePanel()
    {
        if (!isHidden)
        {
            // The hide target is measured from where the panel is when this is called. With
            // toggleRightDirection true, the panel slides left by hideDistance.
            panelRectTransformTargetPosition = panelRectTransform.anchoredPosition + new Vector2(toggleRightDirection ? -hideDistance : hideDistance, 0f);
            arrowImage.sprite = toggleRightDirection ? arrowLeft : arrowRight;
        }
        else
        {
            panelRectTransformTargetPosition = panelRectTransformStartPosition;
            arrowImage.sprite = toggleRightDirection ? arrowRight : arrowLeft;
        }
        isHidden = !isHidden;
        elapsedTime = 0f;
        isAnimating = true;
    }

    // Update is called once per frame
    void Update()
    {
        if (isAnimating)
        {
            elapsedTime += Time.deltaTime;
            float t = Mathf.Clamp01(elapsedTime / toggleDuration);
            t = EaseOutExpo(t);
            // This lerps from the current position, not a fixed start, so each frame covers the
            // eased fraction of the remaining gap. t reaches exactly 1 once elapsedTime passes
            // toggleDuration, which ends the animation.
            panelRectTransform.anchoredPosition = Vector2.Lerp(panelRectTransform.anchoredPosition, panelRectTransformTargetPosition, t);

            if (t >= 1f)
            {
                isAnimating = false;
            }
        }
    }
    public static float EaseOutExpo(float x)
    {
        return Mathf.Approximately(x, 1f) ? 1f : 1f - Mathf.Pow(2f, -10f * x);
    }
}
