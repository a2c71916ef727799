/*
 * Shows one of three panels, chips, fonts and images, and hides the other two through their
 * CanvasGroup alpha, interactable and blocksRaycasts. Each Open method makes its panel fully
 * visible and clickable and the others invisible and click-through. Panels are never deactivated
 * here. Because every call sets all three panels, calls may come in any order.
 */
using UnityEngine;
using UnityEngine.UI;

public class SwitchScreens : MonoBehaviour
{
    public GameObject chips;
    public GameObject fonts;
    public GameObject images;

    void Start()
    {

    }

    void Update()
    {

    }

    public void OpenChips()
    {
        // All three panel fields must be assigned or this throws; only a missing CanvasGroup is
        // skipped.
        var canvasGroup = chips.GetComponent<CanvasGroup>();
        if(canvasGroup!=null) {
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }

        canvasGroup = fonts.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            // Alpha 0 alone would still catch clicks; turning off blocksRaycasts lets input pass
            // through, and interactable false disables its controls.
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        canvasGroup = images.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }
    }


    public void OpenFonts()
    {
        var canvasGroup = fonts.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }

        canvasGroup = chips.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        canvasGroup = images.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }
    }

    /// <summary>
    /// The other two panels are hidden in a different order than in OpenChips, with no visible
    /// effect, since all changes land in the same frame.
    /// </summary>
    public void OpenImages()
    {
        var canvasGroup = images.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 1f;
            canvasGroup.interactable = true;
            canvasGroup.blocksRaycasts = true;
        }

        canvasGroup = fonts.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }

        canvasGroup = chips.GetComponent<CanvasGroup>();
        if (canvasGroup != null)
        {
            canvasGroup.alpha = 0f;
            canvasGroup.interactable = false;
            canvasGroup.blocksRaycasts = false;
        }
    }
}
