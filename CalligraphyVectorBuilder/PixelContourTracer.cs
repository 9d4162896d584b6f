/*
 * Converts a bitmap mask into closed pixel-boundary contours. Every side of a black pixel that
 * faces a white pixel or the image edge becomes a unit directed edge. Edges are indexed by start
 * point and walked into rings, with each unvisited edge starting a new ring and turn ranking
 * choosing among several exits at one vertex. A ring is stored as a start point plus run-length
 * segments, and twice its signed area decides whether it is outer. Rings are returned outer first,
 * then by start row and column.
 */
using System;
using System.Collections.Generic;

namespace CalligraphyVectorBuilder;

internal static class PixelContourTracer
{
    public static List<ContourRing> Trace(BitmapMask mask)
    {
        List<DirectedEdge> edges = BuildEdges(mask);
        // An all-white mask yields no rings.
        if (edges.Count == 0)
        {
            return new List<ContourRing>();
        }

        Dictionary<long, List<int>> outgoing = BuildOutgoing(edges);
        bool[] visited = new bool[edges.Count];
        List<ContourRing> rings = [];

        // Because edges are scanned in row-major order, each ring starts at its first edge in that
        // order. The shared visited array puts every edge into exactly one ring.
        for (int index = 0; index < edges.Count; index++)
        {
            if (visited[index])
            {
                continue;
            }

            rings.Add(TraceSingleRing(index, edges, outgoing, visited));
        }

        // The reversed comparison sorts true before false, so outer rings come before holes.
        rings.Sort((a, b) =>
        {
            int outerCompare = b.IsOuter.CompareTo(a.IsOuter);
            if (outerCompare != 0)
            {
                return outerCompare;
            }

            int yCompare = a.StartY.CompareTo(b.StartY);
            if (yCompare != 0)
            {
                return yCompare;
            }

            return a.StartX.CompareTo(b.StartX);
        });

        return rings;
    }

    /// <summary>
    /// Edges wind around each black pixel as top Right, right Down, bottom Left and left Up, with y
    /// growing downward. Sides shared by two black pixels are skipped, so only boundary sides
    /// remain. The capacity is only a starting guess.
    /// </summary>
    private static List<DirectedEdge> BuildEdges(BitmapMask mask)
    {
        List<DirectedEdge> edges = new(mask.BlackPixelCount * 2);

        for (int y = 0; y < mask.Height; y++)
        {
            for (int x = 0; x < mask.Width; x++)
            {
                if (!mask.IsBlack(x, y))
                {
                    continue;
                }

                if (!mask.IsBlack(x, y - 1))
                {
                    edges.Add(new DirectedEdge(x, y, x + 1, y, Direction.Right));
                }

                if (!mask.IsBlack(x + 1, y))
                {
                    edges.Add(new DirectedEdge(x + 1, y, x + 1, y + 1, Direction.Down));
                }

                if (!mask.IsBlack(x, y + 1))
                {
                    edges.Add(new DirectedEdge(x + 1, y + 1, x, y + 1, Direction.Left));
                }

                if (!mask.IsBlack(x - 1, y))
                {
                    edges.Add(new DirectedEdge(x, y + 1, x, y, Direction.Up));
                }
            }
        }

        return edges;
    }

    /// <summary>
    /// Maps each start point to its edges in index order. A vertex has more than one exit where
    /// black pixels touch only at a corner.
    /// </summary>
    private static Dictionary<long, List<int>> BuildOutgoing(List<DirectedEdge> edges)
    {
        Dictionary<long, List<int>> outgoing = new();

        for (int index = 0; index < edges.Count; index++)
        {
            long key = PointKey(edges[index].StartX, edges[index].StartY);
            if (!outgoing.TryGetValue(key, out List<int>? list))
            {
                list = new List<int>(2);
                outgoing[key] = list;
            }

            list.Add(index);
        }

        return outgoing;
    }

    private static ContourRing TraceSingleRing(
        int startEdgeIndex,
        List<DirectedEdge> edges,
        Dictionary<long, List<int>> outgoing,
        bool[] visited)
    {
        DirectedEdge startEdge = edges[startEdgeIndex];
        visited[startEdgeIndex] = true;

        List<ContourSegment> segments = [];
        int runLength = 1;
        Direction runDirection = startEdge.Direction;
        // The shoelace sum of x1*y2 - x2*y1 over the ring equals twice its area. A lone pixel at
        // (0, 0) gives 0 + 1 + 1 + 0 = 2, which is positive, so the ring is outer; holes wind the
        // other way and sum to a negative value.
        long signedArea = Cross(startEdge.StartX, startEdge.StartY, startEdge.EndX, startEdge.EndY);

        long startKey = PointKey(startEdge.StartX, startEdge.StartY);
        int currentX = startEdge.EndX;
        int currentY = startEdge.EndY;
        Direction previousDirection = startEdge.Direction;

        // The loop stops on reaching the start vertex, not the start edge, so a ring closes at the
        // first return to that point.
        while (PointKey(currentX, currentY) != startKey)
        {
            int nextEdgeIndex = SelectNextEdge(currentX, currentY, previousDirection, edges, outgoing, visited);
            if (nextEdgeIndex < 0)
            {
                // Throws when no unvisited edge leaves the current vertex before the ring closes.
                throw new InvalidOperationException("轮廓追踪中断，边无法闭合。");
            }

            DirectedEdge nextEdge = edges[nextEdgeIndex];
            visited[nextEdgeIndex] = true;

            // Consecutive edges in the same direction extend one run: three Right edges followed
            // by one Down edge give the segments (Right, 3) and (Down, 1).
            if (nextEdge.Direction == runDirection)
            {
                runLength++;
            }
            else
            {
                segments.Add(new ContourSegment(runDirection, runLength));
                runDirection = nextEdge.Direction;
                runLength = 1;
            }

            signedArea += Cross(nextEdge.StartX, nextEdge.StartY, nextEdge.EndX, nextEdge.EndY);
            currentX = nextEdge.EndX;
            currentY = nextEdge.EndY;
            previousDirection = nextEdge.Direction;
        }

        // Flushes the last run; it is never merged with the first run, even when both share a
        // direction.
        segments.Add(new ContourSegment(runDirection, runLength));
        bool isOuter = signedArea > 0;
        return new ContourRing(startEdge.StartX, startEdge.StartY, segments, signedArea, isOuter);
    }

    private static int SelectNextEdge(
        int x,
        int y,
        Direction previousDirection,
        List<DirectedEdge> edges,
        Dictionary<long, List<int>> outgoing,
        bool[] visited)
    {
        long key = PointKey(x, y);
        if (!outgoing.TryGetValue(key, out List<int>? candidates))
        {
            return -1;
        }

        // The lowest rank wins. Because the comparison is strict, equal ranks keep the candidate
        // with the lower edge index.
        int bestIndex = -1;
        int bestRank = int.MaxValue;

        foreach (int candidateIndex in candidates)
        {
            if (visited[candidateIndex])
            {
                continue;
            }

            Direction candidateDirection = edges[candidateIndex].Direction;
            int rank = TurnRank(previousDirection, candidateDirection);
            if (rank < bestRank)
            {
                bestRank = rank;
                bestIndex = candidateIndex;
            }
        }

        return bestIndex;
    }

    private static int TurnRank(Direction previousDirection, Direction nextDirection)
    {
        // delta is the difference of the two directions' byte values mod 4, and adding 4 keeps it
        // non-negative. For example, previous 3 and next 0 give (4 + 0 - 3) % 4 = 1, which is rank
        // 0.
        int delta = (4 + (byte)nextDirection - (byte)previousDirection) % 4;
        return delta switch
        {
            1 => 0, // 右转优先，适合闭合最小化多边形
            0 => 1, // 直行
            3 => 2, // 左转
            _ => 3, // 反向
        };
    }

    /// <summary>
    /// The 64-bit products keep large coordinates from overflowing.
    /// </summary>
    private static long Cross(int x1, int y1, int x2, int y2)
    {
        return (long)x1 * y2 - (long)x2 * y1;
    }

    /// <summary>
    /// x fills the high 32 bits and y the low 32 bits as an unsigned value, so distinct
    /// non-negative points get distinct keys.
    /// </summary>
    private static long PointKey(int x, int y)
    {
        return ((long)x << 32) | (uint)y;
    }
}
