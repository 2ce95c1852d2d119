using UnityEngine;
public class Performer : MonoBehaviour { }
