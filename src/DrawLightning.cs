/*
 * Draws a jagged bolt through the LineRenderer from startPos to the destination transform's
 * position, or to targetPos when no destination is set. The straight path is split into equal
 * steps, and each point between the ends is moved by a random amount. Start fetches the renderer,
 * builds the line and sets its width once. Update rebuilds the random points every frame, so the
 * bolt flickers and follows a moving destination.
 */
using UnityEngine;

public class DrawLightning : LineDrawerBase
{
    /// <summary>
    /// With three inbetweens the last point is written at index numInbetweens + 1, which is 4, so
    /// the LineRenderer needs room for five positions.
    /// </summary>
    public DrawLightning()
    {
        numInbetweens = 3;
        randomScale = 1f;
        startWidth = 0.95f;
    }

    void Start()
    {
        Vector3 _destination = destination != null ? destination.position : targetPos;
        lineRenderer = GetComponent<LineRenderer>();

        // Per-axis step: from (0,0,0) to (8,0,0) with three inbetweens, incrementX is 8 / 4 = 2,
        // so the unjittered points sit at x = 2, 4, 6.
        incrementX = (_destination.x - startPos.x) / (numInbetweens + 1);
        incrementY = (_destination.y - startPos.y) / (numInbetweens + 1);
        incrementZ = (_destination.z - startPos.z) / (numInbetweens + 1);

        // Point k is startPos + k * increment, shifted by a uniform random amount in
        // [-randomScale, randomScale] on each axis. With randomScale 1, point 1's x falls in [1,
        // 3].
        Vector3 offset1 = new Vector3(Random.Range(startPos.x + incrementX - randomScale, startPos.x + incrementX + randomScale), Random.Range(startPos.y + incrementY - randomScale, startPos.y + incrementY + randomScale), Random.Range(startPos.z + incrementZ - randomScale, startPos.z + incrementZ + randomScale));
        Vector3 offset2 = new Vector3(Random.Range(startPos.x + incrementX * 2 - randomScale, startPos.x + incrementX * 2 + randomScale), Random.Range(startPos.y + incrementY * 2 - randomScale, startPos.y + incrementY * 2 + randomScale), Random.Range(startPos.z + incrementZ * 2 - randomScale, startPos.z + incrementZ * 2 + randomScale));
        Vector3 offset3 = new Vector3(Random.Range(startPos.x + incrementX * 3 - randomScale, startPos.x + incrementX * 3 + randomScale), Random.Range(startPos.y + incrementY * 3 - randomScale, startPos.y + incrementY * 3 + randomScale), Random.Range(startPos.z + incrementZ * 3 - randomScale, startPos.z + incrementZ * 3 + randomScale));

        lineRenderer.SetPosition(0, startPos);
        lineRenderer.SetPosition(1, offset1);
        lineRenderer.SetPosition(2, offset2);
        lineRenderer.SetPosition(3, offset3);
        lineRenderer.SetPosition(numInbetweens + 1, _destination);
        lineRenderer.SetWidth(startWidth, startWidth);
    }

    void Update()
    {
        // This depends on lineRenderer having been fetched in Start. The width is not set again
        // here.
        Vector3 _destination = destination != null ? destination.position : targetPos;

        incrementX = (_destination.x - startPos.x) / (numInbetweens + 1);
        incrementY = (_destination.y - startPos.y) / (numInbetweens + 1);
        incrementZ = (_destination.z - startPos.z) / (numInbetweens + 1);

        Vector3 offset1 = new Vector3(Random.Range(startPos.x + incrementX - randomScale, startPos.x + incrementX + randomScale), Random.Range(startPos.y + incrementY - randomScale, startPos.y + incrementY + randomScale), Random.Range(startPos.z + incrementZ - randomScale, startPos.z + incrementZ + randomScale));
        Vector3 offset2 = new Vector3(Random.Range(startPos.x + incrementX * 2 - randomScale, startPos.x + incrementX * 2 + randomScale), Random.Range(startPos.y + incrementY * 2 - randomScale, startPos.y + incrementY * 2 + randomScale), Random.Range(startPos.z + incrementZ * 2 - randomScale, startPos.z + incrementZ * 2 + randomScale));
        Vector3 offset3 = new Vector3(Random.Range(startPos.x + incrementX * 3 - randomScale, startPos.x + incrementX * 3 + randomScale), Random.Range(startPos.y + incrementY * 3 - randomScale, startPos.y + incrementY * 3 + randomScale), Random.Range(startPos.z + incrementZ * 3 - randomScale, startPos.z + incrementZ * 3 + randomScale));

        lineRenderer.SetPosition(0, startPos);
        lineRenderer.SetPosition(1, offset1);
        lineRenderer.SetPosition(2, offset2);
        lineRenderer.SetPosition(3, offset3);
        lineRenderer.SetPosition(numInbetweens + 1, _destination);
    }
}
