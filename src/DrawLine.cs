/*
 * Sets a two-point line from startPos to the destination transform, or to targetPos if none is
 * set, once in Start; later moves are not followed.
 */
using UnityEngine;

public class DrawLine : LineDrawerBase
{
    public DrawLine()
    {
        startWidth = 0.5f;
        endWidth = 0.5f;
    }

    void Start()
    {
        Vector3 _destination = destination != null ? destination.position : targetPos;
        lineRenderer = GetComponent<LineRenderer>();
        
        lineRenderer.SetPosition(0, startPos);
        lineRenderer.SetPosition(1, _destination);
        lineRenderer.SetWidth(startWidth, endWidth);
    }
}
