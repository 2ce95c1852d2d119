// SKELETON
public class DungeonCompletionUI : UnityEngine.MonoBehaviour { }
