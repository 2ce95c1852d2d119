using UnityEngine;

public class CraftingMaterialButton : MonoBehaviour
{
}
