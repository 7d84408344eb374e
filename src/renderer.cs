using System.Drawing.Imaging;
using System.Windows.Forms;
using SD = System.Drawing;
using WF = System.Windows.Forms;

namespace FantasySaver {
internal class Mesh {
    public uint Vao, Vbo, Ibo;
    public int Verts;
    public float Norm;
}

}
