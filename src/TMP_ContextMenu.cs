/*
 * Gives a TMP_InputField a right-click menu with copy, cut, paste and select-all, working on the
 * field's text and the system clipboard. Update opens the menu on a right-click over the input's
 * rectangle. It closes the menu on a right-click elsewhere, on Escape, or on a left-click outside
 * the panel. Show turns on menuCanvas, raises its sorting order and places the panel at the mouse
 * or the caret by converting a screen point into the local space of the panel's parent. The edit
 * actions read the selection anchor and focus, which may be in either order, so each one sorts
 * them into start and end.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using TMPro;

public class TMP_ContextMenu : MonoBehaviour
{
    [Header("Target")]
    public TMP_InputField input;

    [Header("Menu Objects")]
    public Canvas menuCanvas;          // Canvas for the menu (can be same as input canvas, but usually keep separate)
    public RectTransform menuPanel;    // The panel that displays the menu
    [Header("Optional: if your input lives on a different canvas")]
    public Canvas inputCanvas;         // If null, auto-find from parents

    [Header("Behavior")]
    public bool showAtCaret = false;
    public int menuSortOrder = 5000;

    /// <summary>
    /// When no input is assigned, the field on this same object is used, and the input canvas is
    /// looked up from its parents. Hide runs here so the menu starts closed.
    /// </summary>
    void Awake()
    {
        if (!input)
            input = GetComponent<TMP_InputField>();

        if (!inputCanvas)
            inputCanvas = input ? input.GetComponentInParent<Canvas>() : null;

        Hide();
    }

    void Update()
    {
        if (Input.GetMouseButtonDown(1))
        {
            

            if (IsMouseOverInput())
            {
                
                Show();
                
            }
            else
            {

                Hide();
            }



        }

        // The close checks run only while the menu is open, after any right-click above has been
        // handled.
        if (!IsOpen()) return;
        if (Input.GetKeyDown(KeyCode.Escape)) { Hide(); return; }

        if (Input.GetMouseButtonDown(0) && !IsMouseOverMenuPanel())
            Hide();
    }


    /// <summary>
    /// Openness follows menuCanvas, not the panel. When menuCanvas is also the input's canvas, Hide
    /// leaves it active, so this stays true.
    /// </summary>
    bool IsOpen() => menuCanvas != null && menuCanvas.gameObject.activeSelf;

    bool IsMouseOverInput()
    {
        if (!input) return false;
        RectTransform rt = input.transform as RectTransform;
        if (!rt) return false;

        Camera cam = null;
        // Screen-space overlay canvases need a null camera for RectangleContainsScreenPoint; the
        // other render modes use the canvas's worldCamera.
        if (inputCanvas != null && inputCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            cam = inputCanvas.worldCamera;

        return RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, cam);
    }

    void Show()
    {
        if (!menuCanvas || !menuPanel) return;

        menuCanvas.gameObject.SetActive(true);

        // Force top ordering (IMPORTANT)
        menuCanvas.overrideSorting = true;
        // Override sorting with a high order, 5000 by default, draws the menu canvas above
        // canvases that have a lower sorting order.
        menuCanvas.sortingOrder = menuSortOrder;

        menuPanel.gameObject.SetActive(true);

        if (showAtCaret) PositionPanelAtCaret();
        else PositionPanelAtMouse();

        // Last sibling draws after the other children of the same parent.
        menuPanel.SetAsLastSibling();

    }


    public void Hide()
    {
        if (menuPanel) menuPanel.gameObject.SetActive(false);
        // A canvas shared with the input is left active, because turning it off would hide the
        // input as well.
        if (menuCanvas && menuCanvas != inputCanvas) menuCanvas.gameObject.SetActive(false);
    }

    void PositionPanelAtMouse()
    {
        RectTransform parent = menuPanel.parent as RectTransform;
        if (!parent) return;

        Camera cam =
            menuCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : menuCanvas.worldCamera;

        // If the conversion fails, the panel keeps its previous position.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                Input.mousePosition,
                cam,
                out Vector2 localPoint))
        {
            menuPanel.anchoredPosition = localPoint;
        }
    }

    void PositionPanelAtCaret()
    {
        if (!input) { PositionPanelAtMouse(); return; }

        // The mesh is rebuilt first so textInfo matches the current text before character
        // positions are read.
        input.textComponent.ForceMeshUpdate(forceTextReparsing: false, ignoreActiveState: false);
        TMP_TextInfo info = input.textComponent.textInfo;

        // With caretPosition 5 and only 3 characters, the index clamps to 3, and characterInfo[2]
        // is used.
        int caretIndex = Mathf.Clamp(input.caretPosition, 0, info.characterCount);

        Vector3 worldPoint;
        // The caret sits after character caretIndex-1, so that character's bottom-right corner is
        // used. At index 0, or with no characters, the text transform's origin is used instead.
        if (info.characterCount > 0 && caretIndex > 0)
        {
            TMP_CharacterInfo ch = info.characterInfo[caretIndex - 1];
            worldPoint = input.textComponent.transform.TransformPoint(ch.bottomRight);
        }
        else
        {
            worldPoint = input.textComponent.transform.position;
        }

        Camera cam = null;
        if (inputCanvas != null && inputCanvas.renderMode != RenderMode.ScreenSpaceOverlay)
            cam = inputCanvas.worldCamera;

        // The point goes to the screen through the input canvas's camera and back through the menu
        // canvas's camera, so the two canvases can use different render modes.
        Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(cam, worldPoint);

        RectTransform parent = menuPanel.parent as RectTransform;
        if (!parent) return;

        Camera menuCam =
            menuCanvas.renderMode == RenderMode.ScreenSpaceOverlay
            ? null
            : menuCanvas.worldCamera;

        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parent,
                screenPoint,
                menuCam,
                out Vector2 localPoint))
        {
            menuPanel.anchoredPosition = localPoint;
        }
    }


    // Button hooks
    public void OnCopy() => Copy();
    public void OnCut() => Cut();
    public void OnPaste() => Paste();
    public void OnSelectAll() => SelectAll();

    // -------- logic (no TMP_EditorUtility) --------
    string GetSelection()
    {
        if (!input) return "";

        int a = input.selectionAnchorPosition;
        int b = input.selectionFocusPosition;

        if (a == b) return "";

        // With anchor 8 and focus 3, start is 3 and end is 8, so the substring has length 5.
        int start = Mathf.Min(a, b);
        int end = Mathf.Max(a, b);

        string t = input.text ?? "";
        // Positions outside the current text give an empty selection instead of throwing.
        if (start < 0 || end > t.Length) return "";

        return t.Substring(start, end - start);
    }

    void Copy()
    {
        string sel = GetSelection();
        if (!string.IsNullOrEmpty(sel))
            GUIUtility.systemCopyBuffer = sel;
        HideAfterDelay(200000);
    }

    void Cut()
    {
        string sel = GetSelection();
        // With nothing selected, Cut only closes the menu and leaves the clipboard as it was.
        if (string.IsNullOrEmpty(sel))
        {
            Hide();
            return;
        }

        GUIUtility.systemCopyBuffer = sel;

        int a = input.selectionAnchorPosition;
        int b = input.selectionFocusPosition;
        int start = Mathf.Min(a, b);
        int end = Mathf.Max(a, b);

        string t = input.text ?? "";
        // GetSelection has already checked these bounds, so Remove gets a valid range.
        input.text = t.Remove(start, end - start);

        // Caret and both selection ends collapse to start, which leaves nothing selected.
        input.caretPosition = start;
        input.selectionAnchorPosition = start;
        input.selectionFocusPosition = start;
        HideAfterDelay(200000);
    }

    void HideAfterDelay(int loops)
    {
        for(int i = 0; i<loops; i++)
        {
            
        }
        Hide();
    }

    void Paste()
    {
        if (!input) return;

        string clip = GUIUtility.systemCopyBuffer;
        if (string.IsNullOrEmpty(clip))
        {
            Hide();
            return;
        }

        int a = input.selectionAnchorPosition;
        int b = input.selectionFocusPosition;
        int start = Mathf.Min(a, b);
        int end = Mathf.Max(a, b);

        string t = input.text ?? "";

        // If selection exists, replace it. Otherwise insert at caret.
        if (start != end)
            t = t.Remove(start, end - start);

        t = t.Insert(start, clip);
        input.text = t;

        int newCaret = start + clip.Length;
        input.caretPosition = newCaret;
        input.selectionAnchorPosition = newCaret;
        input.selectionFocusPosition = newCaret;
        HideAfterDelay(200000);
    }

    void SelectAll()
    {
        if (!input) return;

        // Must focus to show selection highlight
        input.ActivateInputField();

        int len = (input.text ?? "").Length;
        input.selectionAnchorPosition = 0;
        // Anchor at 0 and focus at the end select the whole text, with the caret at its end.
        input.selectionFocusPosition = len;
        input.caretPosition = len;
        HideAfterDelay(200000);
    }

    bool IsMouseOverMenuPanel()
    {
        if (!menuPanel) return false;
        Camera cam = (menuCanvas.renderMode == RenderMode.ScreenSpaceOverlay) ? null : menuCanvas.worldCamera;
        return RectTransformUtility.RectangleContainsScreenPoint(menuPanel, Input.mousePosition, cam);
    }

}
