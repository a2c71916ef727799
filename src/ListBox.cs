/*
 * Builds a clickable list of prefab rows under a scroll content parent, each holding a label and a
 * file path in its ListBoxItem. A row's button calls SelectItem, which swaps the check image from
 * the old row to the new one and raises OnItemSelected with the label text. SelectedItem is the
 * one shared selection; Clear and RemoveSelected set it back to null, after which
 * GetSelectedFilePath returns null.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

public class ListBox : MonoBehaviour
{
    public RectTransform contentParent;     // scrollview content
    public GameObject listItemPrefab;       // prefab with ListBoxItem + Button + TMP text
    public Action<string> OnItemSelected;   // raised when an item is selected

    public GameObject SelectedItem { get; private set; }

    public void AddItem(string text, string filePath)
    {
        GameObject obj = Instantiate(listItemPrefab, contentParent);
        obj.transform.SetParent(contentParent, false);

        // A row whose prefab lacks ListBoxItem is still created but gets no path, label or click
        // handler, so it can never be selected.
        var listItem = obj.GetComponent<ListBoxItem>();
        if (listItem != null)
        {
            listItem.filePath = filePath;

            var label = obj.GetComponentInChildren<TMP_Text>();
            if (label) label.text = text;

            var button = obj.GetComponent<Button>();
            if (button)
            {
                // Clearing first leaves this as the button's only handler; the lambda captures obj
                // so each row selects itself.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => SelectItem(obj));
            }
        }
    }

    private void SelectItem(GameObject obj)
    {
        // Deselect previous
        if (SelectedItem != null)
        {
            var oldCheck = SelectedItem.GetComponentInChildren<Image>();
            if (oldCheck) oldCheck.enabled = false;
        }

        SelectedItem = obj;

        var check = obj.GetComponentInChildren<Image>();
        if (check) check.enabled = true;

        // fire selection event
        var label = obj.GetComponentInChildren<TMP_Text>();
        // The event carries the label text, not the path; a row with no TMP_Text is selected
        // silently.
        if (label) OnItemSelected?.Invoke(label.text);
    }

    public void Clear()
    {
        foreach (Transform child in contentParent)
            Destroy(child.gameObject);

        SelectedItem = null;
    }

    public void RemoveSelected()
    {
        if (SelectedItem == null) return;

        Destroy(SelectedItem);
        SelectedItem = null;
    }

    public string GetSelectedFilePath()
    {
        if (SelectedItem == null) return null;

        var listItem = SelectedItem.GetComponent<ListBoxItem>();
        return listItem != null ? listItem.filePath : null;
    }
}
