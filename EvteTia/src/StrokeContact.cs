/*
 * Holds a contact point between strokes, with 2D and 3D positions and a list of adjacent contacts;
 * construction registers it with each non-null stroke.
 */
using System.Collections.Generic;

using MyGeometry;

namespace EvteTia
{
    public class StrokeContact
    {
        public bool visited = false;

        public Vector2d pos2;
        public Vector3d pos3;

        public List<StrokeContact> adjContacts = new List<StrokeContact>();

        /// <summary>
        /// Null strokes are skipped, but passing the same stroke twice adds this contact to its
        /// list twice.
        /// </summary>
        public StrokeContact(MeshStroke stroke1, MeshStroke stroke2, Vector2d p2, Vector3d p3)
        {
            if (stroke1 != null)
            {
                stroke1.strokeContacts.Add(this);
            }
            if (stroke2 != null)
            {
                stroke2.strokeContacts.Add(this);
            }
            this.pos2 = p2;
            this.pos3 = p3;
        }
    }
}
