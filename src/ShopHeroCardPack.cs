using UnityEngine;

public class ShopHeroCardPack : MonoBehaviour
{
}
