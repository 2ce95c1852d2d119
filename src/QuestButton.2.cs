/*
 * Shows one quest as a UI row: assigning Quest fills the title, icon, background, button or arrow,
 * and progress bar. Update refreshes the bar when the quest flags its progress as dirty, and
 * LateUpdate updates the controller that governs the new-quest alert.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class QuestButton : MonoBehaviour
{
   
    public Quest Quest{
		set{
			this.quest = value;
			title.text = value.LocalisedQuestName;
			
			Sprite i = quest.Icon;
			// With no icon, the previous sprite stays.
			if (i) {
				icon.sprite = i;
			}
			
			if (quest.Complete){
				button.gameObject.SetActive(true);
				arrow.gameObject.SetActive(false);
				BG.sprite = completeSprite;
			}else{
				button.gameObject.SetActive(false);
				arrow.gameObject.SetActive(true);
				BG.sprite = normalSprite;
			}
			progress.fillAmount = quest.Progress;
		}
		get{return this.quest;}
	}
    void Awake()
    {
        Activation = new ActivationController();
        Activation.Add(
			newAlert,
			()=>{
			// The alert applies only to a quest that is assigned, incomplete and unseen.
			return this.quest != null && !quest.Complete && !quest.Seen;
			},
			false);


	}

	void Update ()
	{
		if (quest != null && quest.DirtyProgress) {
			progress.fillAmount = quest.Progress;
		}
		
	}
    void LateUpdate() {
        Activation.Update();
    }
}
