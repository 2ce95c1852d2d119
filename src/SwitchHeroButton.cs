using UnityEngine;
public class SwitchHeroButton : MonoBehaviour { }
