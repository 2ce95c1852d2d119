// SKELETON
public class Chapter : UnityEngine.MonoBehaviour { }
