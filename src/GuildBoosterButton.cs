using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One element choice in the booster request window.
/// </summary>
public class GuildBoosterButton : MonoBehaviour
{
    public Image icon;

    private Card.ECardElement element;

    public Card.ECardElement Element
    {
        get { return element; }
        set
        {
            element = value;
            if (icon && Singleton<CardManager>.Instance)
            {
                icon.sprite = Singleton<CardManager>.Instance.GetElementIcon(element);
            }
        }
    }
}
