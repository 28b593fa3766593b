/*
 * Pairs an image record with a 2D anchor point; the constructor only stores the two references it
 * is given.
 */
using MyGeometry;

namespace EvteTia
{
    public class ImageAnchor
    {
        public ImageRecord imgRecord;
        public Point2 anchorPoint;
        public ImageAnchor(ImageRecord record, Point2 point)
        {
            imgRecord = record;
            anchorPoint = point;
        }
    }
}
