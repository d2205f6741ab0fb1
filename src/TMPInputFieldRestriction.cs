using UnityEngine;
using TMPro;

/// <summary>
/// Keeps a TMP input field to at most three digits.
/// </summary>
public class TMPInputFieldRestriction : MonoBehaviour
{
    private TMP_InputField inputField;

    void Start()
    {
        inputField = GetComponent<TMP_InputField>();
        if (inputField != null)
        {
            inputField.onValueChanged.AddListener(ValidateInput);
        }
    }

    void ValidateInput(string input)
    {
        // Remove any non-digit characters
        string validInput = System.Text.RegularExpressions.Regex.Replace(input, @"\D", "");

        // Limit the length to 3 characters
        if (validInput.Length > 3)
        {
            validInput = validInput.Substring(0, 3);
        }

        // If the valid input is different from the original input, update the text
        if (input != validInput)
        {
            inputField.text = validInput;
        }
    }
}
