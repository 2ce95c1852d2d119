/*
 * Info row that cycles its second text through a list on a timer; the panel fills the list and
 * shows its first entry, so cycling starts from index zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public partial class InfoItemTargeting : InfoItemBase
{
    public Text AttackerText;
    public Text DefenderText;

    // The texts DefenderText rotates through, and how long each shows.
    public List<string> DefenderTexts = new List<string>();
    public float DefenderTextTime;

    private int CurrDefenderText;
    private float CurrDefenderTextTime;

    public InfoItemTargeting()
    {
        DefenderTextTime = 3.0F;
    }

    void Update()
    {
        if (DefenderTexts.Count > 0)
        {
            CurrDefenderTextTime += Time.deltaTime;

            // The strict comparison means that with the default 3 seconds, each text shows just
            // over 3 seconds before advancing.
            if (CurrDefenderTextTime > DefenderTextTime)
            {
                ++CurrDefenderText;
                CurrDefenderTextTime = 0.0F;

                // Wraps to zero, so three texts show in the order 0, 1, 2, 0.
                if (CurrDefenderText >= DefenderTexts.Count)
                {
                    CurrDefenderText = 0;
                }

                DefenderText.text = DefenderTexts[CurrDefenderText];
            }
        }
    }
}
