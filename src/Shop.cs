using UnityEngine;

public class Shop : Singleton<Shop>
{
}
