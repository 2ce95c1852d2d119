using UnityEngine;
public class BuyMoreKeysUI : MonoBehaviour
{
}
