using System;

namespace System.Collections.Generic
{
    /// <summary>
    /// Element that can be held in a priority queue.
    /// </summary>
    public interface PriorityQueueElement : IComparable<PriorityQueueElement>
    {
        /// <summary>
        /// Position bookkeeping for the queue; ordering itself comes from CompareTo.
        /// </summary>
        int PQIndex { get; set; }
    }
}
