/*
 * Records where sketch objects touch. A SketchContact links two sketches, and optionally two
 * strokes, at a 2D position, and registers itself with each non-null one it is given. It can also
 * carry 3D positions, which are transformed in place or rebuilt from a saved copy in pos3_origin.
 * SketchHinge pairs two contacts between the same sketches and flags both as hinge contacts.
 * SketchParallelRelation keeps its own list of sketches grouped as parallel.
 */
namespace EvteTia
{


    public class SketchContact : System.ICloneable
    {
        public MyGeometry.Vector2d pos2;
        /// <summary>
        /// These are the contact's 3D positions, walked by Transform and by both origin methods.
        /// Clone copies this array but not pos3_origin.
        /// </summary>
        public MyGeometry.Vector3d[] pos3;
        /// <summary>
        /// Saved positions written by Transform_to_origin and read by Transform_from_origin, so
        /// that call needs Transform_to_origin to have run first with pos3 at its current length.
        /// </summary>
        public MyGeometry.Vector3d[] pos3_origin;

        public bool isAHingle;

        //IMPORTANT! sketch1.id must < sketch2.id:
        public MeshSketchObject sketch1;
        public MeshSketchObject sketch2;
        //It is possible that we don't know that exact strokes yet, but know that two sketches are related:
        public MeshStroke stroke1;
        public MeshStroke stroke2;

        public bool visible = true;//Indicate whether this contact is to be deleted.


        /// <summary>
        /// Registers the new contact with each non-null sketch, so building a contact is enough to
        /// link it; both strokes stay null with this constructor.
        /// </summary>
        public SketchContact(MeshSketchObject s1, MeshSketchObject s2, MyGeometry.Vector2d p2)
        {
            this.sketch1 = s1;
            this.sketch2 = s2;
            if (s1 != null)
            {
                s1.AddContacts(this);
            }
            if (s2 != null)
            {
                s2.AddContacts(this);
            }

            this.pos2 = p2;
        }

        public SketchContact(MeshSketchObject s1, MeshSketchObject s2, MeshStroke stroke1, MeshStroke stroke2, MyGeometry.Vector2d p2)
        {
            this.sketch1 = s1;
            this.sketch2 = s2;
            this.stroke1 = stroke1;
            this.stroke2 = stroke2;
            if (s1 != null)
            {
                s1.AddContacts(this);
            }
            if (s2 != null)
            {
                s2.AddContacts(this);
            }
            if(stroke1 != null)
            {
                stroke1.AddContacts(this);
            }
            if(stroke2 != null)
            {
                stroke2.AddContacts(this);
            }

            this.pos2 = p2;
        }

        /// <summary>
        /// Returns the other sketch of the pair: sketch1 yields sketch2, sketch2 yields sketch1,
        /// and any sketch not in this contact yields null.
        /// </summary>
        public MeshSketchObject GetPartner(MeshSketchObject sketch)
        {
            if (sketch != sketch1) return sketch2 == sketch? sketch1: null;
            return sketch2;
        }

        public MeshStroke GetPartner(MeshStroke stroke)
        {
            if (stroke != stroke1)
                return (stroke2 == stroke) ? stroke1 : null;
            return stroke2;
        }

        /// <summary>
        /// Moves only the 2D position; pos3 is left as it is.
        /// </summary>
        public void Translate(MyGeometry.Vector2d off)
        {
            this.pos2 += off;
        }

        public object Clone()
        {
            // The constructor call already registers the clone with the non-null sketches and
            // strokes; AddContacts ignores a contact it already holds, so the calls below add no
            // duplicate.
            SketchContact c = new SketchContact(this.sketch1, this.sketch2, this.stroke1, this.stroke2, this.pos2);
            if(this.pos3 != null)
            {
                c.pos3 = this.pos3.Clone() as MyGeometry.Vector3d[];
            }
            this.sketch1?.AddContacts(c);
            this.sketch2?.AddContacts(c);
            // Strokes are registered again only when both exist, so a clone with a single stroke
            // relies on the constructor's registration alone.
            if(this.stroke1 != null && this.stroke2 != null)
            {
                this.stroke1.AddContacts(c);
                this.stroke2.AddContacts(c);
            }
            c.visible = this.visible;
            return c;
        }

        /// <summary>
        /// Applies T to every pos3 entry in place, keeping the xyz part of each product; without
        /// pos3 it prints a message and changes nothing.
        /// </summary>
        public void Transform(MyGeometry.Matrix4d T)
        {
            if(this.pos3 == null)
            {
                System.Console.WriteLine("Wrong input.");
                return;
            }
            for (int i = 0; i < this.pos3.Length; ++i)
            {
                this.pos3[i] = (T * new MyGeometry.Vector4d(this.pos3[i])).XYZ();
            }
        }

        /// <summary>
        /// Rebuilds pos3 from the saved pos3_origin through T, so repeated calls replace rather
        /// than stack: a 30° rotation followed by a 40° rotation leaves the saved positions turned
        /// by 40°.
        /// </summary>
        public void Transform_from_origin(MyGeometry.Matrix4d T)
        {
            for (int i = 0; i < this.pos3.Length; ++i)
            {
                this.pos3[i] = (T * new MyGeometry.Vector4d(this.pos3_origin[i])).XYZ();
            }
        }

        /// <summary>
        /// Saves T applied to the current pos3 into pos3_origin, allocating it on first use; after
        /// that the array is reused, so it keeps its first length.
        /// </summary>
        public void Transform_to_origin(MyGeometry.Matrix4d T)
        {
            if(this.pos3_origin == null)
            {
                this.pos3_origin = new MyGeometry.Vector3d[this.pos3.Length];
            }
            for (int i = 0; i < this.pos3.Length; ++i)
            {
                this.pos3_origin[i] = (T * new MyGeometry.Vector4d(this.pos3[i])).XYZ();
            }
        }

        /// <summary>
        /// Marks the contact for deletion by clearing visible.
        /// </summary>
        public void TagDetermined()
        {
            this.visible = false;
        }
    }

    public class SketchHinge
    {
        public MeshSketchObject sketch1;
        public MeshSketchObject sketch2;
        public SketchContact contact1;
        public SketchContact contact2;
        public SketchHingleType hingleType = SketchHingleType.None;


        /// <summary>
        /// Both sketches are taken from c1, so c2 is expected to join the same pair; each contact's
        /// isAHingle flag is set.
        /// </summary>
        public SketchHinge(SketchContact c1, SketchContact c2, SketchHingleType type)
        {
            this.sketch1 = c1.sketch1;
            this.sketch2 = c1.sketch2;
            this.contact1 = c1;
            this.contact2 = c2;
            this.contact1.isAHingle = true;
            this.contact2.isAHingle = true;
            this.hingleType = type;
        }
    }

    public class SketchParallelRelation
    {
        public System.Collections.Generic.List<MeshSketchObject> parallelSketches = new System.Collections.Generic.List<MeshSketchObject>();

        /// <summary>
        /// Copies the given list into a fresh one, so later changes to the caller's list do not
        /// reach this relation.
        /// </summary>
        public SketchParallelRelation(System.Collections.Generic.List<MeshSketchObject> sketches)
        {
            this.parallelSketches.Clear();
            this.parallelSketches.AddRange(sketches);
        }
    }

}
