using UnityEngine;

public class OfferContentUI : MonoBehaviour
{
}
