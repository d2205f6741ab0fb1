using System.Collections;
using UnityEngine;

/// <summary>
/// Removes its GameObject at once or after lastStepTime seconds.
/// </summary>
public class NullPointSetup : MonoBehaviour
{
    public float lastStepTime = 3f;

    public void timeOutLastStep()
    {
        // Start the coroutine to destroy this GameObject after a delay
        StartCoroutine(TimeOutCoroutine());
    }

    IEnumerator TimeOutCoroutine()
    {
        // Wait until timeout
        yield return new WaitForSeconds(lastStepTime);

        Destroy(gameObject);
    }

    public void DestroyCanvas()
    {
        Destroy(gameObject);
    }
}
