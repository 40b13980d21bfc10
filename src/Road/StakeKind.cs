/*
 * Declares the kinds of stakes and stations along a road, and PathHit, a plain value struct of S,
 * Point, Offset, Seg and Dist.
 */
namespace MIVELIA.Road
{
    public enum StakeKind { Start, End, Km, H, ND, TD, P, TC, NC, Structure, Crossing, Terrain, Detail }
    public enum StationKind { Start, End, Km, H, Detail, CurveStart, CurveMid, CurveEnd, Vertex }

    public struct PathHit { public double S; public V2 Point; public double Offset; public int Seg; public double Dist; }
}
