/*
 * Base for components that evolution can improve. By default the min and max pass through
 * unchanged, the description shows their spread (min 5, max 15 gives 10), and the final result is
 * the intermediate value truncated toward zero.
 */
using System;
using UnityEngine;

public class EvolutionTarget : MonoBehaviour
{
	public virtual void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
	{
	}

	public virtual string GetEvolveUpDescription(int min, int max)
	{
		GetMinAndMaxEvoIncrease(ref min, ref max);
		int arg = 0;
		int arg2 = max - min;
		return string.Format($"EVO_DUPES_BONUS_{GetType().Name.ToString().ToUpper()}_INCREASE".Localise(), arg, arg2);
	}

	public virtual int GetEvolutionFinalResult(float intermediate_result, int level)
	{
		return (int)intermediate_result;
	}
}
