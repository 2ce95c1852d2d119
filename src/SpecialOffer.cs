using UnityEngine;

public class SpecialOffer : MonoBehaviour
{
}
