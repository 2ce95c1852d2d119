using UnityEngine;

/// <summary>
/// Base of the line effects drawn between two points with a LineRenderer (a beam, a bolt of
/// lightning): from startPos to the destination transform, or to targetPos when there is none.
/// </summary>
public class LineDrawerBase : MonoBehaviour
{
	public Vector3 startPos;

	/// <summary>Followed when set; otherwise the line ends at targetPos.</summary>
	public Transform destination;

	public Vector3 targetPos;

	public float startWidth = 1f;

	public float endWidth = 1f;

	/// <summary>Points between the two ends (for jagged lines).</summary>
	public int numInbetweens;

	/// <summary>How far in-between points may stray from the straight line.</summary>
	public float randomScale;

	protected float incrementX;

	protected float incrementY;

	protected float incrementZ;

	protected LineRenderer lineRenderer;
}
