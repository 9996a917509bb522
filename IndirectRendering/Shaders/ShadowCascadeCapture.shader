// Captures the current directional light's cascade split spheres for the shadow cull. The C#
// draws 3 vertices with the sphere buffer at random write target 1 while cascade 0's shadow
// command buffer runs, after resetting the buffer to zeros for the frame.
Shader "Hidden/VPO/ShadowCascadeCapture"
{
    SubShader
    {
        Pass
        {
            Name "CaptureCascadeSpheres"
            Cull Off
            ZWrite Off
            ZTest Always
            ColorMask 0

            HLSLPROGRAM
            #pragma vertex CaptureVertex
            #pragma fragment CaptureFragment
            #pragma target 4.5

            // Leading members of Unity's built-in UnityShadows constant buffer, in its order.
            cbuffer UnityShadows
            {
                float4 unity_ShadowSplitSpheres[4];
                float4 unity_ShadowSplitSqRadii;
            };

            // Entries 0-3: split sphere centre (xyz) and radius (w). Entry 4: the squared radii as
            // Unity holds them. A radius of 0 means not captured, and the cull then skips the
            // cascade's sphere and receiver tests.
            RWStructuredBuffer<float4> _ShadowCascadeCaptureSpheres : register(u1);

            // The triangle covers a few pixels in the viewport's corner: legs of 1/32 of the
            // viewport reach the first pixel centre on any target from 64 pixels up.
            float4 CaptureVertex(uint vertexId : SV_VertexID) : SV_POSITION
            {
                float2 corner = float2(vertexId == 1 ? 1 : 0, vertexId == 2 ? 1 : 0);
                return float4(corner / 16 - 1, 0.5, 1);
            }

            // Every covered pixel writes the same values, then is discarded, so nothing reaches
            // the shadow map.
            float4 CaptureFragment(float4 position : SV_POSITION) : SV_Target
            {
                for (uint cascade = 0; cascade < 4; cascade++)
                {
                    float4 sphere = unity_ShadowSplitSpheres[cascade];
                    _ShadowCascadeCaptureSpheres[cascade] = float4(
                        sphere.xyz, sqrt(max(unity_ShadowSplitSqRadii[cascade], 0)));
                }
                _ShadowCascadeCaptureSpheres[4] = unity_ShadowSplitSqRadii;
                discard;
                return 0;
            }
            ENDHLSL
        }
    }
    Fallback Off
}
