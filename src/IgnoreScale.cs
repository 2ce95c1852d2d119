using UnityEngine;

/// <summary>
/// Marker: a status effect object carrying this keeps its own scale instead of following the
/// performer's scale through a ParticleSystemScale influencer.
/// </summary>
public class IgnoreScale : MonoBehaviour
{
}
