/*
 * Finds the highest-z point of a triangle mesh directly above an XY position by projecting each
 * triangle onto the XY plane and blending its vertex depths with barycentric weights.
 */
using UnityEngine;

namespace Bririno.Ascent
{
    public static class NoxHeadSurface
    {
        public static bool TryFront(Vector3[] vertices, int[] triangles, float x, float y, out float z)
            => TryFront(vertices, triangles, x, y, out z, out _, out _);

        public static bool TryFront(Vector3[] vertices, int[] triangles, float x, float y, out float z,
            out int triangle, out Vector3 barycentric)
        {
            z = float.NegativeInfinity; triangle = -1; barycentric = Vector3.zero;
            for (int i=0; i<triangles.Length; i+=3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i+1]], c = vertices[triangles[i+2]];
                float determinant = (b.y-c.y)*(a.x-c.x)+(c.x-b.x)*(a.y-c.y);
                // Triangles that collapse to a line or point in XY are skipped, so the divisions
                // below never use a near-zero determinant.
                if (Mathf.Abs(determinant) < 1e-10f) continue;
                float u = ((b.y-c.y)*(x-c.x)+(c.x-b.x)*(y-c.y))/determinant;
                float v = ((c.y-a.y)*(x-c.x)+(a.x-c.x)*(y-c.y))/determinant;
                float w = 1f-u-v;
                float surface = a.z*u+b.z*v+c.z*w;
                // The small negative tolerance keeps points on shared edges from slipping between
                // neighbouring triangles, and where triangles overlap the largest z wins.
                if (u>=-0.0001f && v>=-0.0001f && w>=-0.0001f && surface>z)
                { z=surface; triangle=i; barycentric=new Vector3(u,v,w); }
            }
            return !float.IsNegativeInfinity(z);
        }
    }
} // namespace Bririno.Ascent
