/*
 * Swaps matching pieces of geometry between two image records at random, pairing them by category
 * name through each record's relation graph.
 */
using System;
using System.Collections.Generic;

namespace EvteTia
{
    public class ImageCollager3 : IDisposable
    {
        public List<ImageRecord> imageRecords_;

        public ImageCollager3(List<ImageRecord> imagerecords)
        {
            imageRecords_ = imagerecords;
        }

        /// <summary>
        /// Every pair of nodes with the same category is a candidate, so one node can be swapped
        /// several times. r.Next(100) / 100.0 ranges from 0.00 to 0.99, and only values above 0.3
        /// (31 to 99) trigger a swap, about a 69 in 100 chance. Replace runs on both records so
        /// that each receives the other's geometry.
        /// </summary>
        public void RandomMix(ImageRecord rec1, ImageRecord rec2)
        {
            Random r = new Random();
            RelationGraph graph1 = rec1.relationGraph;
            RelationGraph graph2 = rec2.relationGraph;
            foreach (RelationGraphNode node1 in graph1.nodes_)
                foreach (RelationGraphNode node2 in graph2.nodes_)
                    if (node1.geo_.categoryName_ == node2.geo_.categoryName_)
                    {
                        double ratio = r.Next(100) / 100.0;
                        if (ratio > 0.3)
                        {
                            ElementalGeometry geo1 = node1.geo_;
                            ElementalGeometry geo2 = node2.geo_;
                            rec1.Replace(geo1, geo2);
                            rec2.Replace(geo2, geo1);
                        }
                    }
        }

        public void Dispose()
        {
        }
    }
}
