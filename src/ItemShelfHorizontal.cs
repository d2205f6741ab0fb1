/*
 * Scrolls a horizontal strip of child items three at a time using two arrow buttons. Each click
 * becomes a queued scroll command, and a coroutine runs the commands one by one, waiting while a
 * scroll animation is active. Each scroll shows or hides the arrows based on the index of the
 * leftmost item.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ItemShelfHorizontal : MonoBehaviour
{
    public RectTransform content;
    public Button arrowRightButton;
    public Button arrowLeftButton;
    public float scrollStep = 60f;
    public float scrollDuration = 0.3f;
    private bool isScrolling = false;
    private int leftMostItemIndex = 0;
    private int itemCount = 1;
    /// <summary>
    /// Time the current scroll animation ends. It stays zero until the first scroll, so clicks
    /// before then are always accepted.
    /// </summary>
    private float scrollEndTime;
    public float enqueueBufferTime = 0.2f;
    private Queue<System.Action> inputBuffer = new Queue<System.Action>();
    private Coroutine processBufferCoroutine;

    void Start()
    {
        itemCount = content.childCount;

        if (arrowRightButton != null)
        {
            arrowRightButton.onClick.AddListener(() =>
                {
                    EnqueueCommand(() => Scroll(true));
                });
        }
        else
        {
            Debug.LogWarning("arrowRightButton is not connected on GameObject: " + gameObject.name);
        }

        if (arrowLeftButton != null)
        {
            arrowLeftButton.onClick.AddListener(() =>
                {
                    EnqueueCommand(() => Scroll(false));
                });
        }
        else
        {
            Debug.LogWarning("arrowLeftButton is not connected on GameObject: " + gameObject.name);
        }

        // The shelf starts at its first item, so the left arrow starts hidden; fewer than four items
        // fit without scrolling, so then the right arrow does too.
        arrowLeftButton.gameObject.SetActive(false);
        if (itemCount < 4)
        {
            arrowRightButton.gameObject.SetActive(false);
        }
    }

    void EnqueueCommand(System.Action command)
    {
        // A click is dropped while the running scroll has more than enqueueBufferTime left. With a
        // 0.3 s duration and a 0.2 s buffer, only clicks in the last 0.2 s of a scroll, or after
        // it ends, are queued.
        if (Time.time >= scrollEndTime - enqueueBufferTime)
        {
            inputBuffer.Enqueue(command);
            if (processBufferCoroutine == null)
            {
                processBufferCoroutine = StartCoroutine(ProcessInputBuffer());
            }
        }
    }

    IEnumerator ProcessInputBuffer()
    {
        while (inputBuffer.Count > 0)
        {
            var nextCommand = inputBuffer.Dequeue();
            nextCommand?.Invoke();
            // StartCoroutine runs SmoothScroll up to its first yield before returning, so
            // isScrolling is already true here if a scroll started. A refused scroll leaves it
            // false, and the next command runs at once.
            while (isScrolling)
            {
                yield return null;
            }
        }
        processBufferCoroutine = null;
    }

    public void Scroll(bool rightDir = true, int steps = 3)
    {
        if (rightDir) {
            // With 7 items: from index 0, 0 + 3 <= 6 moves to 3, then 3 + 3 <= 6 moves to 6, then
            // 9 > 6 is refused.
            if (leftMostItemIndex + steps > itemCount - 1)
            {
                return;
            }
        }
        else {
            if (leftMostItemIndex - steps < 0)
            {
                return;
            }
        }

        leftMostItemIndex += rightDir ? steps : -steps;

        if (itemCount < 4)
        {
            arrowLeftButton.gameObject.SetActive(false);
            arrowRightButton.gameObject.SetActive(false);
        }
        else
        {
            // With 7 items, index 3 shows both arrows because 3 is not greater than 3, and index 6
            // hides the right arrow.
            if (leftMostItemIndex < 3)
            {
                arrowLeftButton.gameObject.SetActive(false);
                arrowRightButton.gameObject.SetActive(true);
            }
            else if (leftMostItemIndex > itemCount - 4)
            {
                arrowLeftButton.gameObject.SetActive(true);
                arrowRightButton.gameObject.SetActive(false);
            }
            else
            {
                arrowLeftButton.gameObject.SetActive(true);
                arrowRightButton.gameObject.SetActive(true);
            }
        }
        
        float actualScrollStep = scrollStep * steps;
        StartCoroutine(SmoothScroll(rightDir ? actualScrollStep : -actualScrollStep));
    }

    public static float EaseOutExpo(float x) {
        return Mathf.Approximately(x, 1f) ? 1f : 1f - Mathf.Pow(2f, -10f * x);
    }

    IEnumerator SmoothScroll(float distance)
    {
        isScrolling = true;

        scrollEndTime = Time.time + scrollDuration;
        float start = content.anchoredPosition.x;
        // A right scroll moves the content left. With scrollStep 60 and 3 steps, end is start -
        // 180.
        float end = start - distance;
        float elapsed = 0f;

        while (elapsed < scrollDuration)
        {
            elapsed += Time.deltaTime;
            // Only an input of about 1 gives exactly 1. If the last frame overshoots
            // scrollDuration, the value comes out just under 1, so the assignment after the loop
            // snaps to the exact end.
            float t = Mathf.Clamp01(EaseOutExpo(elapsed / scrollDuration));

            content.anchoredPosition = new Vector2(Mathf.Lerp(start, end, t), content.anchoredPosition.y);
            yield return null;
        }

        content.anchoredPosition = new Vector2(end, content.anchoredPosition.y);

        isScrolling = false;
    }
}
