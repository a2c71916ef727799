using TMPro;
using UnityEngine;

public class RichDisplayInputField : TMP_InputField
{
    public void SetRichTextAndRefresh(string s)
    {
        text = s;

        // Push the text through the InputField pipeline.
        ForceLabelUpdate();

        // Force a mesh update so the renderer reflects it immediately.
        textComponent?.ForceMeshUpdate(forceTextReparsing: true, ignoreActiveState: true);
    }
}
