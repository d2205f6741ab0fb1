using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Keyboard jog: while held, the arrow keys move the target along x (left/right) and z (up/down),
/// Page Up / Page Down along y, at jogSpeedMmPerSecond.
/// </summary>
public class SPUPKeyboardInput : MonoBehaviour
{
    public MachineController machineController;

    [Tooltip("Jog speed in mm/s")]
    public float jogSpeedMmPerSecond = 10f;

    void Update()
    {
        var keyboard = Keyboard.current;
        if (keyboard == null || machineController == null)
            return;

        Vector3 direction = Vector3.zero;
        if (keyboard.rightArrowKey.isPressed) direction.x += 1;
        if (keyboard.leftArrowKey.isPressed) direction.x -= 1;
        if (keyboard.upArrowKey.isPressed) direction.z += 1;
        if (keyboard.downArrowKey.isPressed) direction.z -= 1;
        if (keyboard.pageUpKey.isPressed) direction.y += 1;
        if (keyboard.pageDownKey.isPressed) direction.y -= 1;

        if (direction != Vector3.zero)
            machineController.UpdateTargetRelativeMm(direction * (jogSpeedMmPerSecond * Time.deltaTime));
    }
}
