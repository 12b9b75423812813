/*
 * Moves this object at a steady speed along a polyline built from given world waypoints or,
 * failing that, from active scene objects whose names match a filter. Awake builds the route once,
 * and turns the component off if movement is disabled. Update then grows an unbounded travel
 * distance, and SampleRoute wraps it onto the route, looping or bouncing, and returns a point and
 * a flattened heading. The object moves through a kinematic Rigidbody when one is prepared,
 * otherwise through its transform. SetWorldRoute swaps in a new route at runtime.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives this object along a route across the bridge.
/// </summary>
public class BridgeTankMover : MonoBehaviour
{
    [Header("State")]
    public bool movementEnabled;

    [Header("Route")]
    public string bridgeNameFilter = "BLD_Bridge";
    /// <summary>
    /// Used first; if it holds fewer than two points and auto-find is on, matched bridge pieces
    /// replace it.
    /// </summary>
    public Vector3[] worldWaypoints;
    public bool autoFindBridgeRoute = true;
    public bool reverse;
    public bool pingPong = true;
    /// <summary>
    /// Height added to every route point after the lane shift.
    /// </summary>
    public float verticalOffset = 0.08f;
    /// <summary>
    /// Starting travel distance, clamped to zero or more in Awake and wrapped like any distance, so
    /// values past the route length still land on it.
    /// </summary>
    public float routeOffset;
    /// <summary>
    /// One sideways shift for every point, positive to the right of the first-to-last direction.
    /// </summary>
    public float laneOffset;

    [Header("Motion")]
    public float speed = 3.2f;
    public float turnSpeed = 6f;
    public bool addKinematicBody = true;

    private Vector3[] route = Array.Empty<Vector3>();
    private float[] segmentLengths = Array.Empty<float>();
    private float routeLength;
    /// <summary>
    /// Never wrapped here; SampleRoute maps it onto the route each frame, so the negative values
    /// from reverse travel also work.
    /// </summary>
    private float distance;
    private bool routeReady;
    private Rigidbody body;

    private void Awake()
    {
        if (!movementEnabled)
        {
            enabled = false;
            return;
        }

        PrepareBody();
        RebuildRoute();
        distance = Mathf.Max(0f, routeOffset);
    }

    private void OnValidate()
    {
        // Editor-time clamp only; values set from code at runtime skip it.
        speed = Mathf.Max(0f, speed);
        turnSpeed = Mathf.Max(0.1f, turnSpeed);
    }

    private void Update()
    {
        if (!movementEnabled) return;
        if (!routeReady) return;

        float direction = reverse ? -1f : 1f;
        distance += speed * direction * Time.deltaTime;

        Vector3 position = SampleRoute(distance, out Vector3 forward);
        Quaternion rotation = transform.rotation;
        if (forward.sqrMagnitude > 0.0001f)
        {
            Quaternion target = Quaternion.LookRotation(forward.normalized, Vector3.up);
            // Frame-rate dependent easing: at 60 fps with turnSpeed 6, each frame closes about a
            // tenth of the remaining angle. A near-zero heading keeps the current rotation.
            rotation = Quaternion.Slerp(transform.rotation, target, Time.deltaTime * turnSpeed);
        }

        if (body != null)
        {
            // Moving the kinematic body, not the transform, lets its interpolation and contacts
            // follow the motion.
            body.MovePosition(position);
            body.MoveRotation(rotation);
        }
        else
        {
            transform.SetPositionAndRotation(position, rotation);
        }
    }

    public void SetWorldRoute(Vector3[] points)
    {
        worldWaypoints = points;
        // With auto-find off, fewer than two points leaves routeReady false and the object idle
        // instead of falling back to bridge search. Distance is kept, so travel resumes at the
        // same offset on the new route.
        autoFindBridgeRoute = false;
        RebuildRoute();
    }

    private void PrepareBody()
    {
        if (!addKinematicBody) return;

        body = GetComponent<Rigidbody>();
        if (body == null) body = gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
    }

    private void RebuildRoute()
    {
        List<Vector3> source = new List<Vector3>();

        if (worldWaypoints != null)
        {
            for (int i = 0; i < worldWaypoints.Length; i++)
            {
                source.Add(worldWaypoints[i]);
            }
        }

        // Bridge search runs only when the waypoints give no usable segment.
        if (source.Count < 2 && autoFindBridgeRoute)
        {
            source = FindBridgeRoute();
        }

        route = BuildLaneRoute(source);
        routeReady = route.Length >= 2;
        if (!routeReady) return;

        segmentLengths = new float[route.Length - 1];
        routeLength = 0f;
        for (int i = 0; i < segmentLengths.Length; i++)
        {
            float length = Vector3.Distance(route[i], route[i + 1]);
            segmentLengths[i] = length;
            routeLength += length;
        }

        // Total length of 0.1 or less counts as not ready, and Update then does nothing.
        routeReady = routeLength > 0.1f;
    }

    private List<Vector3> FindBridgeRoute()
    {
        List<Transform> pieces = new List<Transform>();
        string filter = string.IsNullOrWhiteSpace(bridgeNameFilter)
            ? "bld_bridge"
            : bridgeNameFilter.ToLowerInvariant();

        foreach (Transform candidate in FindObjectsByType<Transform>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (candidate == null) continue;

            string candidateName = candidate.name.ToLowerInvariant();
            // Case-insensitive substring match; names containing "_lod" are skipped.
            if (!candidateName.Contains(filter) || candidateName.Contains("_lod")) continue;

            pieces.Add(candidate);
        }

        List<Vector3> detectedRoute = new List<Vector3>();
        if (pieces.Count == 0) return detectedRoute;

        Bounds allPieces = new Bounds(pieces[0].position, Vector3.zero);
        for (int i = 0; i < pieces.Count; i++)
        {
            allPieces.Encapsulate(pieces[i].position);
        }

        // Pieces are ordered along the horizontal axis their positions spread over more, with ties
        // going to X; a spread of 40 on X and 5 on Z sorts by x.
        bool sortByX = allPieces.size.x >= allPieces.size.z;
        pieces.Sort((a, b) => sortByX ? a.position.x.CompareTo(b.position.x) : a.position.z.CompareTo(b.position.z));

        for (int i = 0; i < pieces.Count; i++)
        {
            Transform piece = pieces[i];
            Vector3 point = piece.position;
            if (TryGetBounds(piece.gameObject, out Bounds bounds))
            {
                // Top center of the piece's combined bounds, so the route runs over its upper
                // surface.
                point = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            }
            detectedRoute.Add(point);
        }

        return detectedRoute;
    }

    private Vector3[] BuildLaneRoute(List<Vector3> points)
    {
        if (points == null || points.Count < 2) return Array.Empty<Vector3>();

        Vector3 forward = points[points.Count - 1] - points[0];
        forward.y = 0f;
        // If the endpoints coincide horizontally, the object's own facing gives the direction.
        if (forward.sqrMagnitude < 0.001f) forward = transform.forward;

        // Cross(up, forward) is the right-hand horizontal perpendicular: a +Z direction gives +X.
        Vector3 side = Vector3.Cross(Vector3.up, forward.normalized) * laneOffset;
        Vector3[] output = new Vector3[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            output[i] = points[i] + side + Vector3.up * verticalOffset;
        }
        return output;
    }

    private Vector3 SampleRoute(float rawDistance, out Vector3 forward)
    {
        forward = transform.forward;
        if (route.Length == 0) return transform.position;
        if (route.Length == 1 || routeLength <= 0.1f) return route[0];

        // Ping-pong wraps over twice the length and mirrors the second half. With length 10,
        // distance 13 wraps to 13, is backwards, and becomes 7.
        float wrapped = Mathf.Repeat(rawDistance, pingPong ? routeLength * 2f : routeLength);
        bool backwards = pingPong && wrapped > routeLength;
        if (backwards) wrapped = routeLength - (wrapped - routeLength);

        float cursor = 0f;
        for (int i = 0; i < segmentLengths.Length; i++)
        {
            float length = segmentLengths[i];
            // The last segment is never skipped, so a distance at or past the end clamps onto its
            // end point.
            if (wrapped > cursor + length && i < segmentLengths.Length - 1)
            {
                cursor += length;
                continue;
            }

            float t = length > 0.001f ? Mathf.Clamp01((wrapped - cursor) / length) : 0f;
            Vector3 from = route[i];
            Vector3 to = route[i + 1];
            Vector3 position = Vector3.Lerp(from, to, t);
            // Heading flips on the return leg so the object faces its travel.
            forward = backwards ? from - to : to - from;
            forward.y = 0f;
            return position;
        }

        forward = route[route.Length - 1] - route[route.Length - 2];
        forward.y = 0f;
        return route[route.Length - 1];
    }

    private static bool TryGetBounds(GameObject root, out Bounds bounds)
    {
        bounds = new Bounds(root != null ? root.transform.position : Vector3.zero, Vector3.zero);
        if (root == null) return false;

        bool found = false;
        // Renderers and colliders of the object and all children, inactive ones included, are
        // merged into one box. With none found, bounds stay a zero-size box at the object's
        // position.
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null) continue;

            if (!found)
            {
                bounds = renderer.bounds;
                found = true;
            }
            else bounds.Encapsulate(renderer.bounds);
        }

        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider collider = colliders[i];
            if (collider == null) continue;

            if (!found)
            {
                bounds = collider.bounds;
                found = true;
            }
            else bounds.Encapsulate(collider.bounds);
        }

        return found;
    }
}
