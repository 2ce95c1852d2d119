/*
 * Registers an empty Perk component under the Card menu; Start and Update do nothing.
 */
using UnityEngine;

[AddComponentMenu("Card/Perk")]
public class Perk : MonoBehaviour
{
    void Start()
    {
    }
	
    void Update ()
	{
    }
}
