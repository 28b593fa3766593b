/*
 * Holds one edge pixel as a graph node: its grid position, a tangent value that can be changed and
 * later restored, its adjacency links, and the visited, parent and level fields used while walking
 * chains.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteTia
{
    class PixelNode : IComparable<PixelNode>
    {
        #region public members
        public int i_;
        public int j_;
        public double tagent_;
        public double Tagent_
        {
            get { return tagent_; }
            set { tagent_ = value; }
        }

        public double originalTangent_;
        public PixelNode parent_;
        public int level_;
        public bool visited_;

        public List<PixelNode> adjnodes_ = new List<PixelNode>();
        #endregion

        #region constructor
        public PixelNode(int i, int j, double tagent)
        {
            this.i_ = i;
            this.j_ = j;
            this.originalTangent_ = this.tagent_ = tagent;
        }

        public void AddAdjNode(PixelNode node)
        {
            // Repeated links are ignored, since each pair of pixels is linked from both sides.
            if (!adjnodes_.Contains(node))
            {
                adjnodes_.Add(node);
            }
        }

        public int CompareTo(PixelNode other)
        {
            // Orders nodes by tangent: Math.Sign(0.3 - 0.5) gives -1, and equal tangents give 0.
            return Math.Sign(this.tagent_ - other.tagent_);
        }

        public void RestoreTagent()
        {
            // Undoes any change to tagent_, returning to the value passed to the constructor.
            tagent_ = originalTangent_;
        }
        #endregion
    }
}
