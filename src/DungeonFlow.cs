using UnityEngine;
public class DungeonFlow : Singleton<DungeonFlow> { }
