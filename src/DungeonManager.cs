// SKELETON
public class DungeonManager : Singleton<DungeonManager> { }
