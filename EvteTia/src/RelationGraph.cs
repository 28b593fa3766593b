/*
 * Keeps a graph whose nodes wrap ElementalGeometry objects and whose edges record a relation
 * between two nodes. Each edge lists itself in both endpoint nodes, so traversal reads
 * node.edges_, while the graph's own lists are filled only through AddNode and AddEdge. RemoveNode
 * uses the graph's edge list to find and detach every edge touching a node. GetSupportedNodes
 * follows Support edges from the supporting node to the nodes it supports.
 */
using System.Collections.Generic;
using System.Linq;

namespace EvteTia
{
    public class RelationGraphNode
    {
        public int index_;
        public ElementalGeometry geo_;

        public List<RelationGraphEdge> edges_ = new List<RelationGraphEdge>();
        /// <summary>
        /// Also sets the geometry's hostNode_ so the geometry can reach its node; index_ stays 0
        /// with this constructor.
        /// </summary>
        public RelationGraphNode(ElementalGeometry gnode)
        {
            gnode.hostNode_ = this;
            geo_ = gnode;
        }
        public RelationGraphNode(ElementalGeometry gnode, int index)
        {
            gnode.hostNode_ = this;
            index_ = index;
            geo_ = gnode;
        }

        /// <summary>
        /// Breadth-first walk over Support edges where the current node is geoNode2_. It collects
        /// everything resting on this node, directly or transitively, each node once, so a
        /// support cycle ends too.
        /// </summary>
        public List<RelationGraphNode> GetSupportedNodes()
        {
            List<RelationGraphNode> supportedNodes = new List<RelationGraphNode>();

            Queue<RelationGraphNode> todoNodes = new Queue<RelationGraphNode>();
            todoNodes.Enqueue(this);
            while (todoNodes.Count > 0)
            {
                RelationGraphNode node = todoNodes.Dequeue();
                foreach (RelationGraphEdge e in node.edges_)
                {
                    // The start node can come back into the result if a Support cycle leads to it,
                    // because only supportedNodes is checked, not the start.
                    if (e.relation_ == EnumGeometricRelation.Support &&
                        e.geoNode2_ == node && !supportedNodes.Contains(e.geoNode1_))
                    {
                        supportedNodes.Add(e.geoNode1_);
                        todoNodes.Enqueue(e.geoNode1_);
                    }
                }
            }

            return supportedNodes;
        }
    }

    public class RelationGraphEdge
    {
        public RelationGraphNode geoNode1_;
        public RelationGraphNode geoNode2_;
        public EnumGeometricRelation relation_;

        /// <summary>
        /// Registers itself in both nodes' edges_ lists but not in RelationGraph.edges_; it must
        /// also be passed to AddEdge, or RemoveNode will not find it. For Support, node1 is the one
        /// resting on node2.
        /// </summary>
        public RelationGraphEdge(RelationGraphNode node1, RelationGraphNode node2, EnumGeometricRelation r)
        {
            geoNode1_ = node1;
            geoNode2_ = node2;
            geoNode1_.edges_.Add(this);
            geoNode2_.edges_.Add(this);
            relation_ = r;
        }
    }

    public class RelationGraph
    {
        public List<RelationGraphNode> nodes_ = new List<RelationGraphNode>();
        public List<RelationGraphEdge> edges_ = new List<RelationGraphEdge>();

        public RelationGraph()
        { }
        public void AddNode(RelationGraphNode node)
        {
            nodes_.Add(node);
        }
        public void AddEdge(RelationGraphEdge edge)
        {
            edges_.Add(edge);
        }

        /// <summary>
        /// Edges are dropped from the graph list and from both nodes' edges_ lists.
        /// </summary>
        public void RemoveNode(RelationGraphNode node)
        {
            //remove from node list
            nodes_.Remove(node);
            //remove related edges
            List<RelationGraphEdge> removeList = new List<RelationGraphEdge>();
            // Matches are collected first because removing from edges_ inside this foreach would
            // throw.
            foreach (RelationGraphEdge e in edges_)
            {
                if (e.geoNode1_ == node || e.geoNode2_ == node)
                {
                    removeList.Add(e);
                }
            }
            foreach (RelationGraphEdge e in removeList)
            {
                edges_.Remove(e);
                e.geoNode1_.edges_.Remove(e);
                e.geoNode2_.edges_.Remove(e);
            }
        }
 
    }
}
