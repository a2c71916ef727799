/*
 * Copies each change of the source field into a read-only target field, starting from the source
 * text at Awake.
 */
using UnityEngine;
using TMPro;

public class MirrorInputToInputField : MonoBehaviour
{
    public TMP_InputField source;   // visible/editable
    public TMP_InputField target;   // read-only mirror

    bool _internal;

    void Awake()
    {
        if (!source || !target) return;

        target.readOnly = true;
        target.SetTextWithoutNotify(source.text);
        source.onValueChanged.AddListener(OnSourceChanged);
    }

    void OnDestroy()
    {
        if (source != null)
            source.onValueChanged.RemoveListener(OnSourceChanged);
    }

    void OnSourceChanged(string s)
    {
        // The flag stops re-entry while copying, and SetTextWithoutNotify keeps the target's own
        // listeners from firing.
        if (_internal) return;
        _internal = true;
        target.SetTextWithoutNotify(s);
        _internal = false;
    }
}
