using UnityEngine;
public class WeaponAttacher : MonoBehaviour { }
