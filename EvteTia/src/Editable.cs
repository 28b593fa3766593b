/*
 * Contract for objects that apply a Matrix4d transform to themselves.
 */
using MyGeometry;

namespace EvteTia
{
    interface Editable
    {
        void Transform(Matrix4d T);
    }

}
