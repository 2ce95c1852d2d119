// SKELETON
public class DungeonSequenceLocation : UnityEngine.MonoBehaviour { }
