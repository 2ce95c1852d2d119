using UnityEngine;
public class StatusBar : MonoBehaviour
{
}
