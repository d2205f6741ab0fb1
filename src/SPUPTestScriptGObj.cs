/*
 * Every frame, logs each of three string fields that differs from the empty string. Start resets
 * all three, so only values assigned after startup get logged.
 */
using UnityEngine;

public class SPUPTestScriptGObj : MonoBehaviour
{
    public string Item1;
    public string Item2;
    public string Item3;

    void Start()
    {
        Item1 = "";
        Item2 = "";
        Item3 = "";
    }
    
    void Update()
    {
        if (Item1 != string.Empty)
        {
            Debug.Log(Item1);
        }

        if (Item2 != string.Empty)
        {
            Debug.Log(Item2);
        }

        if (Item3 != string.Empty)
        {
            Debug.Log(Item3);
        }
    }
}
