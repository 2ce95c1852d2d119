using UnityEngine;
public class MonsterAction { }
