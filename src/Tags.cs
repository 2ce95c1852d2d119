using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Free-form upper-case tags on a card or effect object (e.g. "PIERCE", an element or a card type),
/// matched against the tag lists of targeting and activation conditions.
/// </summary>
public class Tags : MonoBehaviour
{
	public List<string> Names = new List<string>();
}
