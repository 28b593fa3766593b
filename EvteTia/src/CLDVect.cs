using Tao.OpenGl;

using MyGeometry;

namespace EvteTia
{
    /// <summary>
    /// One sample of an edge tangent field: direction in tx and ty, strength in magnitude.
    /// </summary>
    internal struct CLDVect
    {
        public double tx;   //X Component of the edge tangent vector
        public double ty;   //Y Component of the edge tangent vector
        public double magnitude;////Edge strength value (magnitude of the vector)
    };

}
