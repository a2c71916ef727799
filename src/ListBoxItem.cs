using UnityEngine;

public class ListBoxItem : MonoBehaviour
{
    public string filePath;     // file this item stands for
}
