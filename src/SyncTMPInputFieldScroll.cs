using UnityEngine;
using TMPro;

public class SyncTMPInputFieldScroll : MonoBehaviour
{
    public TMP_InputField source;
    public TMP_InputField display;

    void LateUpdate()
    {
        if (!source || !display) return;

        // Sync the viewport position (this is what TMP_InputField scrolling uses)
        if (source.textViewport && display.textViewport)
            display.textViewport.anchoredPosition = source.textViewport.anchoredPosition;

        // Also sync text component position (covers caret scrolling too)
        if (source.textComponent && display.textComponent)
            display.textComponent.rectTransform.anchoredPosition = source.textComponent.rectTransform.anchoredPosition;
    }
}
