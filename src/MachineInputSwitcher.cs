/*
 * Start turns on only the SPUPReader and turns off the simulation and keyboard inputs, all taken
 * from this GameObject; ToggleKeyboard later flips the keyboard input on or off.
 */
using UnityEngine;

public class MachineInputSwitcher : MonoBehaviour
{
    private SPUPSimulation spupSimulation;
    private SPUPReader spupReader;
    private SPUPKeyboardInput spupKeyboardInput;

    void Start()
    {
        spupSimulation = GetComponent<SPUPSimulation>();
        spupKeyboardInput = GetComponent<SPUPKeyboardInput>();
        spupReader = GetComponent<SPUPReader>();

        spupSimulation.enabled = false;
        spupKeyboardInput.enabled = false;
        spupReader.enabled = true;
    }

    public void ToggleKeyboard() {
        spupKeyboardInput.enabled = !spupKeyboardInput.enabled;
    }


    
}
