using System;
using UnityEngine;
using UnityEngine.UI;

public partial class InfoItemTargeting : InfoItemBase
{
    public InfoItemTargeting()
    {
        DefenderTextTime = 3.0F;
    }

    /// <summary>
    /// Cycles DefenderText through DefenderTexts, showing each entry for DefenderTextTime seconds
    /// and wrapping back to the first.
    /// </summary>
    void Update()
    {
        if (DefenderTexts.Count > 0)
        {
            CurrDefenderTextTime += Time.deltaTime;

            if (CurrDefenderTextTime > DefenderTextTime)
            {
                ++CurrDefenderText;
                CurrDefenderTextTime = 0.0F;

                if (CurrDefenderText >= DefenderTexts.Count)
                {
                    CurrDefenderText = 0;
                }

                DefenderText.text = DefenderTexts[CurrDefenderText];
            }
        }
    }
}
