using UnityEngine;

public class MonsterBrewTavern : Singleton<MonsterBrewTavern>
{
}
