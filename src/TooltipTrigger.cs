/*
 * Shows a tooltip once the pointer has rested for hoverDelay seconds. Pointer enter starts the
 * timer, Update adds unscaled time and calls TooltipManager.Instance.Show once, and pointer exit
 * cancels the wait and hides the tooltip.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class TooltipTrigger : MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler
{
    [TextArea]
    public string tooltipText;

    public float hoverDelay = 1f; // seconds
    private float timer;
    private bool hovering;

    void Update()
    {
        if (!hovering) return;

        // Unscaled time keeps the delay running when Time.timeScale is 0.
        timer += Time.unscaledDeltaTime;

        if (timer >= hoverDelay)
        {
            TooltipManager.Instance.Show(
                tooltipText,
                Input.mousePosition
            );
            hovering = false; // prevent repeat spam spawn
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovering = true;
        timer = 0f;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovering = false;
        TooltipManager.Instance.Hide();
    }
}
