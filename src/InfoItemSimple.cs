/*
 * Single-text info row whose Text the panel fills in.
 */
using UnityEngine;
using UnityEngine.UI;

public class InfoItemSimple : InfoItemBase
{
    public Text Text;
}
