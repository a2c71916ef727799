using UnityEngine;

/// <summary>
/// Its OpcodeStr heads each line AddOpcode writes, as ADD in "ADD #R3 0x1F 0x5".
/// </summary>
public class args_panel : MonoBehaviour
{
    public string OpcodeStr;    // opcode that takes three arguments
}
