/*
 * Shows a map location's title, its lock icons and its star count. Locking shows both locks and
 * hides the star group, and unlocking does the reverse.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class CampaignMapLocationLabel : MonoBehaviour
{
  public void Init(string title, bool unlocked)
  {
    locationTitle.text = title;
    SetLocked(!unlocked);
  }

  public void SetLocked(bool locked)
  {
    leftLock.SetActive(locked);
    rightLock.SetActive(locked);
    starsGroup.SetActive(!locked);
  }

  public void SetStars(int num, int total)
  {
    // The text uses the incomplete colour until num reaches total, so 2/3 is incomplete and 3/3 is
    // complete.
    starsAmount.color = (num < total) ? incompleteColor : completeColor;
    starsAmount.text = string.Format("{0}/{1}", num, total);
  }

  public void HideStars()
  {
    starsGroup.SetActive(false);
  }

  public Text locationTitle;

  public GameObject leftLock;

  public GameObject rightLock;

  public GameObject starsGroup;

  public Text starsAmount;

  public Color completeColor;

  public Color incompleteColor;
}
