using UnityEngine;

public class funcs_panel : MonoBehaviour
{
    public string OpcodeStr;    // opcode that opens a function
}
