/*
 * Declares three enumerations: the relation kinds carried by RelationGraphEdge, with Support
 * driving GetSupportedNodes, plus layer operations and sketch hinge kinds.
 */
namespace EvteTia
{
    public enum EnumGeometricRelation
    {
        Contact,
        Support,
        Attach,
        None
    }

    public enum LayerOperation
    {
        Forwards,
        Backwards,
        Top,
        Bottom
    }

    public enum SketchHingleType
    {
        Sliding,
        Rotatable,
        NonAxisAligned,
        None,
        Static,
        Attachable,
        FixedHingle,
        Constant,
        Slideable,
        HO_InnerOuter,
        HI_Declined
    }

}
