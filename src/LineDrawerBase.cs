using UnityEngine;
public class LineDrawerBase : MonoBehaviour { }
