using UnityEngine;

namespace AGDKit
{
    /// <summary>Materials built on the game's own render pipeline.</summary>
    public static class Models
    {
        /// <summary>A new material on the game's URP/Lit shader. Texture and normal map may be null.</summary>
        public static Material Material(Color color, Texture texture, float smoothness, float metallic, Color emission, Texture normalMap)
        {
            Material m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", color);
            if (texture != null) { m.SetTexture("_BaseMap", texture); }
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_Metallic", metallic);
            m.SetColor("_EmissionColor", emission);
            // URP only renders emission with its keyword on.
            if (emission != Color.black) { m.EnableKeyword("_EMISSION"); }
            if (normalMap != null)
            {
                m.SetTexture("_BumpMap", normalMap);
                m.EnableKeyword("_NORMALMAP");
            }
            return m;
        }
    }
}
