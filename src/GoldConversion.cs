using UnityEngine;

public class GoldConversion : Singleton<GoldConversion>
{
}
