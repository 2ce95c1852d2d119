/*
 * Message box type that adds nothing to the base MessageBox.
 */
using UnityEngine;
using UnityEngine.UI;

public class MessageBoxGems : MessageBox
{
}
