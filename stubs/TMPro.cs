// Stand-in for TextMeshPro (TMPro), which comes with Unity and can't be had here: only the members the scripts call.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public Vector3 bottomRight;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_TextInfo textInfo = new TMP_TextInfo();

        // One character for each char of the text.
        public void ForceMeshUpdate(bool forceTextReparsing = false, bool ignoreActiveState = false)
        {
            // Every char counts as one character and each characterInfo stays zeroed, unlike
            // TextMeshPro, which parses rich-text tags and lays out each character's position.
            textInfo.characterCount = text.Length;
            textInfo.characterInfo = new TMP_CharacterInfo[text.Length];
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : MonoBehaviour
    {
        string m_Text = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public TMP_Text textComponent;
        public RectTransform textViewport;
        public bool readOnly;
        public int caretPosition;
        public int selectionAnchorPosition;
        public int selectionFocusPosition;

        public string text
        {
            get => m_Text;
            set
            {
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(m_Text);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            m_Text = input ?? "";
            ForceLabelUpdate();
        }

        public void ForceLabelUpdate()
        {
            if (textComponent) textComponent.text = m_Text;
        }

        public void ActivateInputField() { }
    }

    public class TMP_Dropdown : MonoBehaviour
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }

        public int value;
        public List<OptionData> options = new List<OptionData>();
    }
}
