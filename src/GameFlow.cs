using UnityEngine;
public class GameFlow : Singleton<GameFlow> { }
