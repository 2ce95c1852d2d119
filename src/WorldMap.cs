// SKELETON
public class WorldMap : Singleton<WorldMap> { }
