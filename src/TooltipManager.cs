using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TooltipManager : MonoBehaviour
{
    public static TooltipManager Instance;

    public RectTransform tooltipRoot;
    public TMP_Text tooltipText;
    public Canvas canvas;

    public float cursorPadding = 14f; //space between cursor and tooltip

    void Awake()
    {
        Instance = this;
        Hide();
    }

    public void Show(string text, Vector2 screenPos)
    {
        // Fill text
        tooltipText.text = text;

        // Activate FIRST (important)
        tooltipRoot.gameObject.SetActive(true);
        tooltipRoot.SetAsLastSibling();

        // Force layout + pivot logic
        LayoutRebuilder.ForceRebuildLayoutImmediate(tooltipRoot);

        RectTransform canvasRT = (RectTransform)canvas.transform;
        Camera cam = canvas.worldCamera;

        // Convert cursor position to canvas space
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            canvasRT,
            screenPos,
            cam,
            out Vector2 localPos
        );

        // ---- FLIP LOGIC ----
        // If cursor is in RIGHT half, tooltip goes LEFT
        bool flipRight = localPos.x > 0;

        // If cursor is in BOTTOM half, tooltip goes UP
        bool flipUp = localPos.y < 0;

        // Pivot decides where the tooltip "grows" FROM
        tooltipRoot.pivot = new Vector2(
            flipRight ? 1f : 0f,   // 1 = right edge, 0 = left edge
            flipUp ? 0f : 1f   // 0 = bottom edge, 1 = top edge
        );

        // Apply cursor offset in the correct direction
        float offsetX = flipRight ? -cursorPadding : cursorPadding;
        float offsetY = flipUp ? cursorPadding : -cursorPadding;

        tooltipRoot.anchoredPosition = localPos + new Vector2(offsetX, offsetY);
    }

    public void Hide()
    {
        tooltipRoot.gameObject.SetActive(false);
    }
}
