using System;

namespace PolygonDecompose
{
    // Type of one polygon : convex polygon while all the angles between two adjacent edges are smaller than 180 degree;
    //                       or concave polygon.
    public enum PolygonType
    {
        /// <summary>
        /// Unknown is 0, so a default-initialized value reads as not yet classified.
        /// </summary>
        Unknown = 0,
        Convex = 1,
        Concave = 2
    }

    // Type of one vertex: convex vertex which is smaller than 180 degree or concave vertex which is larger than 180 degree.
    public enum VertexType
    {
        /// <summary>
        /// ErrorPoint is 0, so an unset vertex type reads as an error.
        /// </summary>
        ErrorPoint = 0,
        ConvexPoint = 1,
        ConcavePoint = 2
    }

    // Direction in which the vertices of a polygon run.
    public enum PolygonDirection
    {
        /// <summary>
        /// Unknown is 0, so an unset direction is distinguishable from both windings.
        /// </summary>
        Unknown = 0,
        Clockwise = 1,
        Count_Clockwise = 2
    }
}
