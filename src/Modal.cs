/*
 * Runs a one-shot dialog with OK and an optional cancel button. ShowMessage sets the text, stores
 * the callback, activates the object and rewires both buttons; either button ends in CloseWindow,
 * which reports true for OK or false for cancel and then destroys the modal. Start centres it in
 * its parent and makes it the last sibling so it draws above its siblings.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;



public class Modal : MonoBehaviour
{
    public Button okButton;
    public TextMeshProUGUI MSG;

    public bool showCancel;
    public Button cancelButton;

    private Action<bool> callback;

    
    void Start()
    {
        CenterOnParent();
        this.gameObject.transform.SetAsLastSibling();
    }

    void Update()
    {

    }

    /// <summary>
    /// Configure and show the modal.
    /// </summary>
    public void ShowMessage(string message, bool showCancel = false, Action<bool> onClose = null)
    {
        if (MSG) MSG.text = message;
        callback = onClose;

        // Cache flags
        this.showCancel = showCancel;

        // Show this modal's GameObject
        gameObject.SetActive(true);

        // Cancel is only hidden, not unwired, so a script calling it still closes with false.
        if (cancelButton != null)
            cancelButton.gameObject.SetActive(showCancel);

        // Wire buttons
        okButton.onClick.RemoveAllListeners();
        if (cancelButton != null)
            cancelButton.onClick.RemoveAllListeners();

        okButton.onClick.AddListener(() => CloseWindow(true));

        if (cancelButton != null)
            cancelButton.onClick.AddListener(() => CloseWindow(false));
    }

    /// <summary>
    /// Closes the modal and destroys it.
    /// </summary>
    public void CloseWindow(bool result)
    {
        // The callback runs before Destroy; a null callback just closes.
        callback?.Invoke(result);
        Destroy(gameObject);
    }

    public void CenterOnParent()
    {
        RectTransform rt = GetComponent<RectTransform>();
        if (rt == null) return;
        // Without a RectTransform parent the layout is left as it is.
        if (rt.parent as RectTransform == null) return;

        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;

        rt.localPosition = Vector3.zero;
    }
}
