/*
 * Shows the source field's text in a label, copied at Awake and on each change.
 */
using UnityEngine;
using TMPro;

public class MirrorInputToText : MonoBehaviour
{
    public TMP_InputField source;
    public TMP_Text target;

    void Awake()
    {
        // With either reference missing, nothing is wired.
        if (!source || !target) return;

        target.text = source.text;
        source.onValueChanged.AddListener(OnSourceChanged);
    }

    void OnDestroy()
    {
        if (source != null)
            source.onValueChanged.RemoveListener(OnSourceChanged);
    }

    void OnSourceChanged(string s)
    {
        target.text = s;
    }
}
