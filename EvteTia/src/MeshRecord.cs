/*
 * Wraps a mesh with its current transform and the display objects attached to it. The attributes
 * control how each member appears in a property grid: algorithm data is hidden, while file and
 * model info are shown, partly read-only.
 */
using System.Collections.Generic;

using MyGeometry;
using System.Drawing;
using System.Windows.Forms;

namespace EvteTia
{
    public class MeshRecord
    {
        #region Algorithm-Related Info

        [System.ComponentModel.Browsable(false)]
        public MyGeometry.Mesh Mesh { get; set; }
        [System.ComponentModel.Browsable(false)]
        public MyGeometry.Matrix4d CurrentTransformation { get; set; }

        #endregion

        #region Mesh-info

        [System.ComponentModel.Category("Model Info")]
        [System.ComponentModel.ReadOnly(true)]
        public string Filename { get; set; }
        [System.ComponentModel.ReadOnly(true)]
        public string objName { get; set; }
        [System.ComponentModel.Browsable(false)]
        public List<SketchView.IMeshDisplay> AlgorithmObjects { get; set; }

        [System.ComponentModel.Category("Model Info")]
        public int VertexCount { get { return this.Mesh.VertexCount; } }
        [System.ComponentModel.Category("Model Info")]
        public int FaceCount { get { return this.Mesh.FaceCount; } }

        #endregion

        #region Controller attributes

        private Color modelColor = Color.Tan;
        private Color backgroundColor = Color.White;
        public byte TabIndex;

        #endregion

        /// <summary>
        /// Starts with the identity transform and an empty display list. Filename and objName are
        /// left unset for the caller to fill in.
        /// </summary>
        public MeshRecord(MyGeometry.Mesh m)
        {
            // Init view configuration
            this.Mesh = m;
            this.CurrentTransformation = MyGeometry.Matrix4d.IdentityMatrix();
            AlgorithmObjects = new List<SketchView.IMeshDisplay>();
        }
    }
}
