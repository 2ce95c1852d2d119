using UnityEngine;
public class Game : Singleton<Game> { }
