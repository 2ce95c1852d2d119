using UnityEngine;

public class PremiumTime : Singleton<PremiumTime>
{
}
