/*
 * Turns the opcode popup's inputs into text lines appended to CodeInput. AddOpcode normalises
 * three arguments, writes the opcode from arg_panel with them, resets the fields and toggles, and
 * closes opPanel. AddOpcodeFunc writes func_panel's opcode with arg1 as typed. AddOpcodeEndFunc
 * writes an ENDFUNC line. Each call appends, so the lines pile up in call order.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SendOpcode : MonoBehaviour
{
    public GameObject opPanel;          // The popup panel
    public TMP_InputField CodeInput;

    public TMP_InputField arg1;
    public TMP_InputField arg2;
    public TMP_InputField arg3;

    public Toggle tog1;                 // isRegister1
    public Toggle tog2;                 // isRegister2
    public Toggle tog3;                 // isRegister3


    public args_panel arg_panel;
    public funcs_panel func_panel;

    void Start()
    {

    }

    void Update()
    {

    }

    public void AddOpcode()
    {
        // Register arguments get "#R" added to the untrimmed text, with no parsing. Other
        // arguments become hex, and any text that fails to parse becomes "0x0".
        string ParseArg(string arg, bool isReg)
        {
            // Register -> prefix with R (#R0, #R1...)
            if (isReg)
                return "#R" + arg;

            // Normal value -> parse and format as hex
            arg = arg.Trim();

            try
            {
                int value;

                // Trimmed input "0x1F" gives 31, "0b101" gives 5 and "10" gives 10, which print as
                // "0x1F", "0x5" and "0xA"; "-1" prints as "0xFFFFFFFF".
                if (arg.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
                    value = int.Parse(arg.Substring(2), System.Globalization.NumberStyles.HexNumber);
                else if (arg.StartsWith("0b", System.StringComparison.OrdinalIgnoreCase))
                    value = System.Convert.ToInt32(arg.Substring(2), 2);
                else
                    value = int.Parse(arg);

                return $"0x{value:X}";
            }
            catch
            {
                return "0x0";
            }
        }



        // ---- Apply parsing rules to the input fields ----
        string txtA = ParseArg(arg1.text, tog1.isOn);
        string txtB = ParseArg(arg2.text, tog2.isOn);
        string txtC = ParseArg(arg3.text, tog3.isOn);

        CodeInput.text += arg_panel.OpcodeStr + " " + txtA + " " + txtB + " " + txtC + '\n';

        // Clear inputs after adding
        arg1.text = "0";
        arg2.text = "0";
        arg3.text = "0";
        tog1.isOn = tog2.isOn = tog3.isOn = false;

        // ---- Close panel ----
        opPanel.SetActive(false);
    }


    public void AddOpcodeFunc()
    {
        // The argument is appended exactly as typed, without ParseArg.
        CodeInput.text += func_panel.OpcodeStr + " " + arg1.text + '\n';

        // Clear inputs after adding
        arg1.text = "";

        // ---- Close panel ----
        opPanel.SetActive(false);
    }

    public void AddOpcodeEndFunc()
    {
        CodeInput.text += "ENDFUNC" + '\n';
    }
}
