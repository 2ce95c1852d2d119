using UnityEngine;

public class ShopUI : Singleton<ShopUI>
{
}
