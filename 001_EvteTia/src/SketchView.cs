using System.Drawing;
using MyGeometry;

namespace EvteTia
{
    public class SketchView : Tao.Platform.Windows.SimpleOpenGlControl
    {
        public enum EnumOperationMode
        {
            Sketching, Erasing, Painting, SelectStroke, SelectSketchObject, EditConnectors,
            ViewCandidatePlanes, SpecifyDrawingCanvas
        }

        public enum EnumGeometryOperationMode { Cuboid, Cylinder, FoldingPlanar, Polygonal }

        public interface IMeshDisplay
        {
        }

        public static float Opacity = 1.0f;
        public static float StrokeSize = 2.0f;
        public static float BrushSize = 8.0f;
        public static int StrokeStyle = 0;
        public static float StrokeDecomposeThreshold = 20f;
        public static float connectorSize = 6.0f;
        public static int nCandidates = 4;
        public static double offset = 0.02;
        public static Color StrokeColor = Color.Black;
        public static Color PaintColor = Color.SteelBlue;
        public static Color PencilColor = Color.DimGray;
        public static Color ShadingColor = Color.LightSteelBlue;
        public static Color HighlightColor = Color.Orange;
        public static Color ConnectorColor = Color.Red;
        public static uint brushTextureId, crayonTextureId, inkTextureId, waterColorTextureId, pencilTextureId,
            charcoalTextureId, loadCanvasTexutreId;

        public EnumOperationMode CurrentMode = EnumOperationMode.Sketching;
        public EnumGeometricRelation CurrentRelationMode = EnumGeometricRelation.None;
        public ImageRecord CurrImageRecord;
        public Vector2d currMousePosition = new Vector2d();
        public Vector2d mouseDownPosition = new Vector2d();
        public bool isMouseDown;

        public void SetMode(EnumOperationMode mode)
        {
            this.CurrentMode = mode;
        }
    }
}
