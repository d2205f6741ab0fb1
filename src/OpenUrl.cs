using UnityEngine;

/*
Simple MonoBehavior for copying a URL to the clipboard and opening it in the
user's default web browser. Includes toggles for debugging purposes.
*/
public class OpenUrl : MonoBehaviour
{
    [SerializeField] private string url = "https://your-site.com";
    [SerializeField] private bool copyToClipboard = true;
    [SerializeField] private bool openInBrowser = true;

    // Public access to open the URL
    public void ApplicationOpenURL()
    {
        // Copy the URL to the clipboard
        if (copyToClipboard)
        {
            // This replaces the current system clipboard contents.
            GUIUtility.systemCopyBuffer = url;
            Debug.Log("Copied URL to clipboard: " + url);
        }

        // Open in the browser
        if(openInBrowser)
        {
            // This hands the string to the platform, which opens it in the default browser.
            Application.OpenURL(url);
        }
    }
}
