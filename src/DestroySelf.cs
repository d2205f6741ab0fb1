using System.Collections;
using UnityEngine;

/// <summary>
/// Removes its GameObject at once or after destroyDelayTime seconds.
/// </summary>
public class DestroySelf : MonoBehaviour
{
    public float destroyTimeDelay = 3f;
    public void DestroyDelayed()
    {
        // Start the coroutine to destroy this GameObject after a delay
        StartCoroutine(TimeOutCoroutine());
    }

    IEnumerator TimeOutCoroutine()
    {
        // Wait until timeout
        yield return new WaitForSeconds(destroyTimeDelay);

        Destroy(gameObject);
    }

    /// <summary>
    /// This shadows Object.Destroy by name. Inside the class, Destroy(gameObject) still picks the
    /// inherited overload because of its argument.
    /// </summary>
    public void Destroy()
    {
        Destroy(gameObject);
    }
}
